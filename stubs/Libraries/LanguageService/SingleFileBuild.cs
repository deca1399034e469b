// Stands in for the back end's single-file builds and the editor's formatting service (DravidorDevTools.BaseTypes, DravidorDevTools.DataStructures).
namespace DravidorDevTools.BaseTypes
{
    public enum SingleFileBuildMode
    {
        Autodetect,
    }

    /// <summary>A project that builds one source file on its own.</summary>
    public partial class SingleFileProject
    {
        /// <summary>The files compiled so far, newest last.</summary>
        public readonly System.Collections.Generic.List<string> Compiled = new System.Collections.Generic.List<string>();

        /// <summary>Compiles the file.</summary>
        public void b_4_2(string path, SingleFileBuildMode mode) => Compiled.Add(path);

        /// <summary>Whether the file can be compiled on its own: a C or C++ source.</summary>
        public bool a_6_2(string path, SingleFileBuildMode mode)
        {
            string ext = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".c" || ext == ".cpp" || ext == ".cc" || ext == ".cxx";
        }
    }
}

namespace DravidorDevTools.DataStructures
{
    using System.Collections.Generic;
    using DravidorDevTools.Editor.Coordinates;
    using Dravidor.LanguageServices.Interfaces;

    public static partial class FormattingService
    {
        /// <summary>Applies the language extension's formatting markers to the editor; a marker carries no edit in this stand-in.</summary>
        public static void d(SourceView editor, IEnumerable<SourceMarker> markers, SourceRange? changedRange, object options)
        {
        }
    }
}
