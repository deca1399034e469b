// Stand-in for the core library's path helpers (Dravidor.Core.Tools.NameHelper, PathUtil, DravidorDevTools.Documents.DocumentPath): relative and absolute paths.
using System;
using System.IO;

namespace Dravidor.Core.Tools
{
    public static partial class NameHelper
    {
        /// <summary>The path of <paramref name="path"/> relative to <paramref name="baseDirectory"/>, with the platform's separators ("..\\" where it is outside); the path itself when the two have no common root.</summary>
        public static string l(string baseDirectory, string path, bool forceForwardSlashes)
        {
            var baseUri = new Uri(Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var pathUri = new Uri(Path.GetFullPath(path));
            if (baseUri.Scheme != pathUri.Scheme)
                return path;
            string relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(pathUri).ToString());
            return forceForwardSlashes ? relative : relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}

namespace Dravidor.Core.Tools
{
    public static partial class PathUtil
    {
        /// <summary>Whether the path is absolute.</summary>
        public static bool n5(string path) => Path.IsPathRooted(path);
    }
}

namespace DravidorDevTools.Documents
{
    public partial struct DocumentPath
    {
        /// <summary>A path as the project names it (<paramref name="projectRelativePath"/>, or null) and as a full path.</summary>
        public DocumentPath(string fullPath, string projectRelativePath) : this(fullPath)
        {
        }
    }
}
