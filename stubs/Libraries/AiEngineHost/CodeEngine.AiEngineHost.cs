// Plain stand-in for the C/C++ code engine (CppLanguageService, CppProjectEngine, VisualGDB.ParseSession) where the AI engine
// host calls it: its projects and files, their source text, outlines and global-symbol lists, and the key presses it reports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dravidor.Core.Tools;
using Dravidor.ObjectSystem.Keyboard;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

namespace CppLanguageService
{
    public partial class CppLanguageServiceObject
    {
        /// <summary>The package that created the engine: the engine answers with its services (the IDE's).</summary>
        public IServiceProvider Package { get; set; }

        public TI GetService<TS, TI>() where TI : class => Package?.GetService(typeof(TS)) as TI;

        public CodeEngineHost InnerHost { get; set; }

        public LanguageServiceWrapper ServiceWrapper { get; } = new LanguageServiceWrapper();

        /// <summary>The package's project tracker (ProjectTracker), which this library can't name: called through its GetProjectWrappers.</summary>
        public dynamic ProjectManager { get; set; }

        /// <summary>The projects whose configuration the engine was told to read again (null: all of them).</summary>
        public readonly List<string> InvalidatedProjects = new List<string>();

        public void InvalidateProjectConfiguration(string projectName) => InvalidatedProjects.Add(projectName);
    }

    /// <summary>Reports what the user types in the C/C++ editor.</summary>
    public partial class LanguageServiceWrapper
    {
        public event EventHandler<KeyPressEventArgs> KeyPress;
    }

    /// <summary>Finds the engine's project of a source file.</summary>
    public partial class CodeEngineHost
    {
        readonly CppProjectEngine.CppEngineService _Service;

        public CodeEngineHost(CppProjectEngine.CppEngineService service)
        {
            _Service = service;
        }

        public CodeProject FindProjectForSourceFile(string path) => _Service.Projects.FirstOrDefault(p => p.Contains(path));
    }

    public partial class CppLanguageSessionWrapper
    {
    }

    /// <summary>The engine's parse session of an open file: the project it parses the file in.</summary>
    public partial class FileSession
    {
        public FileSessionProject Project;
    }

    public partial class FileSessionProject
    {
        /// <summary>The engine's object of the file (a ProjectFile).</summary>
        public object File;
    }

    /// <summary>What the engine shows for an open file.</summary>
    public partial class FilePresenter
    {
        public FilePresenterModel Model;
    }

    public partial class FilePresenterModel
    {
        /// <summary>The engine's object of the file (a ProjectFile).</summary>
        public object SemanticObject;
    }
}

namespace CppProjectEngine
{
    public partial class CppEngineService
    {
        public readonly List<CodeProject> Projects = new List<CodeProject>();
        /// <summary>The changed files announced to the engine, which would reparse them.</summary>
        public readonly List<ChangedFile> ChangedFiles = new List<ChangedFile>();
        readonly CppLanguageService.CppLanguageSessionWrapper _Session = new CppLanguageService.CppLanguageSessionWrapper();

        public OutlineParser OutlineProvider { get; } = new OutlineParser();

        public CppLanguageService.CppLanguageSessionWrapper GetSessionWrapper() => _Session;

        public Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations.ICodeAnnotationPresenterFactoryCollection GetCodeAnnotationFactories() => null;

        public IEnumerable<CodeProject> GetProjectSnapshots() => Projects.ToArray();

        public ProjectFile FindFile(string path) => path == null ? null : Projects.SelectMany(p => p.Files).FirstOrDefault(f => PathUtil.IsSameFile(f.FilePath, path));

        public void LogInternalException(Exception exception, string message) => Console.Error.WriteLine(message + ": " + exception);
    }
}

namespace DravidorDevTools.Parsing.SemanticOutline
{
    public partial class CodeProject
    {
        public readonly List<ProjectFile> Files = new List<ProjectFile>();

        public bool Contains(string path) => Files.Any(f => string.Equals(Path.GetFullPath(f.FilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

        public IEnumerable<ProjectFile> GetFiles() => Files;

        /// <summary>The engine re-reads its files on each request, so there is no state to refresh.</summary>
        public void RefreshState()
        {
        }

        public SourceText GetSourceText(string path) => Contains(path) ? new SourceText(File.ReadAllText(path)) { Path = path } : null;
    }
}

namespace DravidorDevTools.Documents
{
    public partial class ProjectFile
    {
        readonly object _EngineLock = new object();

        public enum SourceInformationType
        {
            GlobalSymbols,
        }

        public DateTime GetLastModifiedTime() => File.GetLastWriteTimeUtc(FilePath);

        /// <summary>The outline the engine keeps for the file; it parses on request only, so it keeps none.</summary>
        public WrappedSemanticOutline GetWrappedOutline() => null;

        public IDisposable AcquireEngineLock(bool read, bool wait) => new EngineLock(_EngineLock);

        public VisualGDB.ParseSession.ParseScopeHandle OpenParseScope(bool wait, bool create) => new VisualGDB.ParseSession.ParseScopeHandle();

        /// <summary>The global symbols of the file (as the outline parser finds them), in the engine's binary list format.</summary>
        public SourceInformationQuery QuerySourceInformation(SourceInformationType type, bool wait)
        {
            var nodes = new OutlineParser().ComputeSemanticOutline(new SemanticOutlineRequest(FilePath, -1, null), null).Nodes;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(nodes.Length);
            writer.Write(0);
            foreach (var node in nodes)
            {
                writer.Write(0);
                writer.Write((byte)1);
                writer.Write((int)(node.Kind == SemanticOutlineNodeKind.Class ? SourceSymbolTypes.Class : SourceSymbolTypes.Function));
                writer.Write(0);
                writer.Write(node.Name);
            }
            int table = (int)stream.Position;
            writer.Write(1);
            writer.Write(1);
            writer.Write(0);
            writer.Write(FilePath);
            stream.Position = 4;
            writer.Write(table);
            return new SourceInformationQuery(stream.ToArray());
        }

        sealed class EngineLock : IDisposable
        {
            readonly object _Lock;

            public EngineLock(object obj)
            {
                _Lock = obj;
                Monitor.Enter(_Lock);
            }

            public void Dispose() => Monitor.Exit(_Lock);
        }
    }

    public partial class SourceInformationQuery : IDisposable
    {
        readonly byte[] _Data;

        public SourceInformationQuery(byte[] data)
        {
            _Data = data;
        }

        public SourceInformationQuery GetResult() => this;

        public byte[] GetRawData() => _Data;

        public void Dispose()
        {
        }
    }
}

namespace VisualGDB
{
    public enum MatchKind
    {
        Error,
        Warning,
    }

    public partial class ParseSession
    {
        /// <summary>A file's parse model while the scope is open: the engine's changes (found problems) of the file.</summary>
        public partial class ParseScopeHandle : IDisposable
        {
            public ParseModel GetModel() => new ParseModel();

            public void Dispose()
            {
            }
        }

        public partial class ParseModel
        {
            public ChangeList Changes = new ChangeList();
        }

        public partial class ChangeList
        {
            public ParseChange[] Items = new ParseChange[0];
        }

        public partial class ParseChange
        {
            public ChangeTarget Target;

            public ActionableReference ToActionableReference() => new ActionableReference();
        }

        public partial class ChangeTarget
        {
            public MatchKind Kind;
            public string FilePath;
        }
    }
}

namespace Dravidor.ObjectSystem.Keyboard
{
    public enum PortableKeyCode
    {
        None,
        Insert,
    }

    public partial class KeyPressEventArgs : EventArgs
    {
        public PortableKeyCode Key;
    }
}
