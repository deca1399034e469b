// Plain stand-in for the C/C++ code engine where the project tracker drives it (CppLanguageService, CppProjectEngine, obfuscated
// helper names): one back end a project (x) that keeps the project's changed files and flags, a profile provider (zb2) that
// gives every C/C++ configuration a profile, the engine's log (ExtentProvider) and settings. It parses nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CppLanguageService;
using CppProjectEngine.Interfaces;
using DravidorDevTools.Documents;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.Interfaces.Plugins;

namespace CppLanguageService
{
    public partial class CppLanguageServiceObject
    {
        public EnvDTE.DTE DTE { get; set; }

        public LogManager LogManager { get; } = new LogManager();

        /// <summary>Reports the IDE's project and solution events: the monitor of the package that created the engine.</summary>
        public VisualGDB.ProjectLoadMonitor ProjectLoadMonitor { get; set; }

        public CppProjectEngine.Settings.CppLanguageServiceSettings Settings { get; } = new CppProjectEngine.Settings.CppLanguageServiceSettings();

        static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".s" };
        static readonly string[] HeaderExtensions = { ".h", ".hpp", ".hh", ".hxx", ".inl" };

        public bool IsSourceFileExtension(string extension) => SourceExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

        public bool IsSupportedFileExtension(string extension) => IsSourceFileExtension(extension) || HeaderExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

        /// <summary>The flags that the engine drops from a project's command lines.</summary>
        public string[] GetCFLAGSFilters() => new string[0];
    }

    public partial class LogManager
    {
        /// <summary>The log of one component.</summary>
        public ExtentProvider n(kh2.Component component) => new ExtentProvider();
    }
}

namespace CppProjectEngine
{
    public partial class CppEngineService
    {
        /// <summary>Whether the engine serves the solution, and the solution's file.</summary>
        public bool IsEnabled;
        public string SolutionFile;
        public int ReloadCount;

        public void d(bool enabled, string solutionFile)
        {
            IsEnabled = enabled;
            SolutionFile = solutionFile;
        }

        /// <summary>Raised when a search needs a project's settings.</summary>
        public SettingsRequestEvent e2 { get; } = new SettingsRequestEvent();

        /// <summary>The engine's parser options, handed to plug-in projects.</summary>
        public object p4 { get; } = new object();

        /// <summary>Reloads every project.</summary>
        public void i2() => ReloadCount++;
    }

    public partial class SettingsRequestEvent
    {
        public event EventHandler<kl4> Handlers;

        public void g(EventHandler<kl4> handler) => Handlers += handler;
    }
}

namespace CppProjectEngine.Settings
{
    public partial class CppLanguageServiceSettings
    {
        public IndexingSettings Indexing = new IndexingSettings();
        public OtherSettings Other = new OtherSettings();

        public enum MultipleMatchMode
        {
            PreferClangProjects,
            PreferOtherProjects,
        }

        public partial class IndexingSettings
        {
            public OtherIndexingSettings Other = new OtherIndexingSettings();
        }

        public partial class OtherIndexingSettings
        {
            public string CodeDBFolderName = "CodeDB";
        }

        public partial class OtherSettings
        {
            public MultipleMatchMode MultipleMatchMode;
        }
    }
}

namespace VisualGDB.Interfaces.Plugins
{
    public partial class CodeSenseProfile
    {
        public enum SpecialProjectType
        {
            None,
            KernelRelease,
        }

        public SpecialProjectType Type;
        public string ConfigurationAndPlatform;
        public string[] DependenciesRelativeToProject;
        public DateTime Timestamp;
        public CompilerFlagChunkForCodeSense DefaultCFLAGS;
        public CompilerFlagChunkForCodeSense DefaultCXXFLAGS;
        public PerProjectCodeSenseSettings Settings;
        public string[] ExternalSourceSetFiles;
        public PerFileConfiguration[] PerFileConfigurations;
        public bool AttachToMSBuildProperties;

        public partial class PerFileConfiguration
        {
            public string FilePathRelativeToProject;
            public CompilerArguments CompilerArgumentsOverride;
        }
    }

    public partial class CompilerArguments
    {
        public string[] Arguments;

        /// <summary>The arguments.</summary>
        public string[] h() => Arguments;
    }
}

namespace CppProjectEngine.Interfaces
{
    public partial class CompilerFlagChunkForCodeSense
    {
        public string Flags;

        public override bool Equals(object obj) => obj is CompilerFlagChunkForCodeSense other && other.Flags == Flags;

        public override int GetHashCode() => Flags?.GetHashCode() ?? 0;
    }

    /// <summary>What the engine asks of the package about all projects.</summary>
    public partial interface IMultiProjectInformationProvider
    {
        bool TryFindProject(string path, out string projectPath, System.Text.StringBuilder log = null);
        string[] GetProjectPaths();
        string SolutionDirectory { get; }
    }

    /// <summary>What a project's back end asks of the package.</summary>
    public partial interface ICppProjectFrontend
    {
        DocumentPath DocumentPath { get; }
        string CodeDbDirectory { get; }
        IClangCodeSenseCompatibleProject AdvancedProject { get; }
        o05 Frontend { get; }
        IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool createIfMissing);
        string[] GetReferencedProjectPaths();
    }

    public partial interface IClangCodeSenseCompatibleProjectHost
    {
        /// <summary>A new project object each time.</summary>
        IClangCodeSenseCompatibleProject Project { get; }
    }

    /// <summary>A plug-in project that gives its own code-sense configuration.</summary>
    public partial interface IClangCodeSenseCompatibleProject : IDisposable
    {
        void Initialize(string[] cflagsFilters, object parserOptions);
        CodeSenseProfile BuildInitialCodeSenseProfile();
        uv4 GetAllSourceFiles(bool fromAnyThread);
        string GetCodeDatabaseDirectory(string solutionDirectory, string folderName);
        object TryCollectIDELevelInfo();
        void CheckForChanges(bool forceRecheck);
        event EventHandler<ConfigurationInvalidatedProjectArgs> CodingAssistanceConfigurationChanged;
    }

    public partial class ConfigurationInvalidatedProjectArgs : EventArgs
    {
        public CodeSenseProfile Profile;
        public uv4 AllFiles;
        public qn3 ActionForPreviouslyOpenedFiles;
        public bool ReparseOpenFiles;
    }

    public partial interface IEditableCodeSenseProjectSettings : IDisposable
    {
        void AddCodingAssistanceOnlyFlags(string flags);
        void EditCodeAnalyzerSettings(EditCodeAnalyzerSettingsHandler handler);
        void EditHeaderDiscoverySettings(Action<HeaderDiscoverySettings> handler);
    }

    public delegate void EditCodeAnalyzerSettingsHandler(ref CodeAnalyzerSettings settings);

    public partial class CodeAnalyzerSettings
    {
    }

    public partial class HeaderDiscoverySettings
    {
    }

    public partial interface IProjectSettingsAccessor
    {
    }

    public partial class ObservableEngineStatus
    {
    }

    /// <summary>What the engine knows of a project at one moment.</summary>
    public partial class ProjectSnapshot
    {
        public readonly List<FileSnapshot> AllFiles = new List<FileSnapshot>();
        public string CFLAGS;
        public string CXXFLAGS;
        public string ConfigurationAndPlatform;
        public string FullPath;

        public ProjectSnapshot(ObservableEngineStatus status, CppLanguageServiceObject service)
        {
        }

        public partial class FileSnapshot
        {
            public string FullPath;
            public bool IncludedInBuild;
            public string[] ArgsOverride;
        }
    }

    /// <summary>The source files of a project and whether each is built.</summary>
    public partial class LocalSourceFileCollection : uv4
    {
        readonly Dictionary<DocumentPath, bool> files = new Dictionary<DocumentPath, bool>();

        public int Count => files.Count;

        public void AddFile(DocumentPath path, bool includedInBuild) => files[path] = includedInBuild;

        public bool ContainsFile(DocumentPath path, out bool includedInBuild) => files.TryGetValue(path, out includedInBuild);

        public bool RemoveFile(DocumentPath path) => files.Remove(path);

        public IEnumerable<wh2> EnumerateAllSourceFilesFromAnyThread() => files.Select(f => new wh2 { b = f.Key, a = f.Value }).ToList();
    }

    public static partial class CodeSenseProfileComparer
    {
        /// <summary>The files whose argument overrides differ between the two profiles.</summary>
        public static List<string> ComputePendingFileUpdates(string projectDirectory, CodeSenseProfile oldProfile, CodeSenseProfile newProfile)
        {
            Func<CodeSenseProfile, Dictionary<string, string>> overrides = p => (p.PerFileConfigurations ?? new CodeSenseProfile.PerFileConfiguration[0])
                .ToDictionary(f => Path.GetFullPath(Path.Combine(projectDirectory, f.FilePathRelativeToProject)), f => string.Join(" ", f.CompilerArgumentsOverride?.h() ?? new string[0]));
            var before = overrides(oldProfile);
            var after = overrides(newProfile);
            return before.Keys.Union(after.Keys).Where(k => !before.TryGetValue(k, out var b) || !after.TryGetValue(k, out var a) || a != b).ToList();
        }
    }

    [Flags]
    public enum CodeNavigationFlags
    {
        None = 0,
        DontIncludeCustomMessagesInCodeNavigation = 1,
    }
}

public enum LogLevel
{
    Normal,
    Verbose,
    Trace,
    Debug,
    Info,
    Warning,
    Error,
}

public enum LogSeverity
{
    Warning,
    Error,
}

/// <summary>The engine's log of one component: its lines go to the trace listeners.</summary>
public partial class ExtentProvider
{
    public void c_2(string message, LogLevel level) => Trace.WriteLine(message, "CodeEngine");

    public void b_2(Exception exception, string doing, LogSeverity severity = LogSeverity.Error) => Trace.WriteLine(severity + " " + doing + ": " + exception, "CodeEngine");

    /// <summary>A logged scope: the message, then its duration when disposed.</summary>
    public IDisposable a_2(string message, int timeoutMs, l65 options)
    {
        c_2(message, LogLevel.Normal);
        return new Scope(this, message, Stopwatch.StartNew());
    }

    sealed class Scope : IDisposable
    {
        readonly ExtentProvider log;
        readonly string message;
        readonly Stopwatch watch;

        public Scope(ExtentProvider log, string message, Stopwatch watch)
        {
            this.log = log;
            this.message = message;
            this.watch = watch;
        }

        public void Dispose() => log.c_2(message + ": " + watch.ElapsedMilliseconds + " ms", LogLevel.Normal);
    }
}

public static partial class kh2
{
    public enum Component
    {
        dz,
    }
}

public enum l65
{
    Default,
}

/// <summary>Logs a warning that should not happen.</summary>
public static partial class q63
{
    public static void a(ExtentProvider log, string message) => log.b_2(new InvalidOperationException(message), message, LogSeverity.Warning);
}

/// <summary>What to do with the open files of a project whose configuration changed.</summary>
public enum qn3
{
    None,
    Rescan,
    RescanIfMacroListsChanged,
}

/// <summary>The front end of a project's back end, as the engine's parts see it.</summary>
public partial interface o05
{
}

public partial interface vv1
{
}

/// <summary>A source-file set.</summary>
public partial interface uv4
{
    int Count { get; }
    void AddFile(DocumentPath path, bool includedInBuild);
    bool ContainsFile(DocumentPath path, out bool includedInBuild);
    bool RemoveFile(DocumentPath path);
    IEnumerable<wh2> EnumerateAllSourceFilesFromAnyThread();
}

/// <summary>A source file (b) and whether it is built (a).</summary>
public partial class wh2
{
    public DocumentPath b;
    public bool a;
}

/// <summary>A search asks for the settings of a project (c()).</summary>
public partial class kl4 : EventArgs
{
    public string ProjectPath;
    public CodeNavigationFlags a;

    public string c() => ProjectPath;
}

/// <summary>Null-tolerant sequence comparison.</summary>
public static partial class gk
{
    public static bool z<T>(IEnumerable<T> a, IEnumerable<T> b, IEqualityComparer<T> comparer = null)
        => a == null || b == null ? a == null && b == null : a.SequenceEqual(b, comparer ?? EqualityComparer<T>.Default);
}

/// <summary>The environment of a back end's model; <see cref="z74.a"/> is the detached one.</summary>
public partial class jl2
{
    public object o_2;
}

public static partial class z74
{
    public static readonly object a = null;
}

/// <summary>A model of a back end (one translation unit).</summary>
public partial class CodeModel
{
    public object Environment;

    public CodeModel b_2() => this;

    public object k() => Environment;
}

/// <summary>The engine's back end of one project: its changed files, flags and settings (it parses nothing).</summary>
public partial class x : IDisposable
{
    public CompilerFlagChunkForCodeSense CFLAGS;
    public CompilerFlagChunkForCodeSense CXXFLAGS;
    public PerProjectCodeSenseSettings Settings;
    public readonly List<string> ChangedFiles = new List<string>();
    public int ReparseCount;
    public bool IsDisposed;

    public x(CodeSenseProfile profile)
    {
        CFLAGS = profile.DefaultCFLAGS;
        CXXFLAGS = profile.DefaultCXXFLAGS;
        Settings = profile.Settings;
    }

    /// <summary>Whether the back end's models are loaded.</summary>
    public bool q => !IsDisposed;

    /// <summary>The models.</summary>
    public IEnumerable<CodeModel> p => new CodeModel[0];

    /// <summary>Files whose changes a previous back end had not yet parsed.</summary>
    public void e_2(List<string> files) => ChangedFiles.AddRange(files ?? new List<string>());

    public List<string> f_2() => ChangedFiles.ToList();

    /// <summary>Whether a URL (not a file) belongs to the project.</summary>
    public bool c_2(string url) => false;

    public void k(CompilerFlagChunkForCodeSense cflags, CompilerFlagChunkForCodeSense cxxflags)
    {
        CFLAGS = cflags;
        CXXFLAGS = cxxflags;
    }

    /// <summary>Applies new settings; true when they differ.</summary>
    public bool j_2(PerProjectCodeSenseSettings settings)
    {
        bool changed = !Equals(settings, Settings);
        Settings = settings;
        return changed;
    }

    public void h_2(List<string> files) => ChangedFiles.AddRange(files);

    public void a_2(string path, bool includedInBuild) => ChangedFiles.Add(path);

    public void m(string path) => ChangedFiles.Add(path);

    public void l(string path, bool includedInBuild) => ChangedFiles.Add(path);

    /// <summary>Parses the open files again.</summary>
    public void i_2() => ReparseCount++;

    public void Dispose() => IsDisposed = true;
}

/// <summary>Makes the back end of a project.</summary>
public partial class xg4
{
    public x a(ICppProjectFrontend frontend, uv4 sources, CodeSenseProfile profile) => new x(profile);
}

/// <summary>Finds the code-sense profile of a project configuration: every configuration of a C/C++ project gets one, with no flags.</summary>
public partial class zb2
{
    public enum g
    {
        a,
        /// <summary>To be found in the background.</summary>
        c,
    }

    public partial class Detection
    {
        public g akt;
        public CodeSenseProfile Profile;
    }

    public Detection f(EnvDTE.Project project, string configurationAndPlatform, CppLanguageServiceObject service)
        => new Detection { akt = g.a, Profile = new CodeSenseProfile { ConfigurationAndPlatform = configurationAndPlatform, Timestamp = DateTime.Now } };

    public CodeSenseProfile h(Detection detection, CppLanguageServiceObject service) => detection.Profile;

    /// <summary>Whether the engine serves a project with this profile.</summary>
    public bool i(CodeSenseProfile profile) => profile != null;

    public IProjectSettingsAccessor c(CodeSenseProfile profile, object ideInfo) => new SettingsAccessor();

    /// <summary>Lets the user edit a project's settings; nobody edits them here.</summary>
    public void d(IVsHierarchy hierarchy, CodeSenseProfile profile, IMultiProjectInformationProvider projects, bool quiet, ref bool updated)
    {
        updated = false;
    }

    partial class SettingsAccessor : IProjectSettingsAccessor
    {
    }
}

/// <summary>Edits a project's settings file; Dispose saves it.</summary>
public partial class z93 : IDisposable
{
    readonly VisualGDB.VisualGDBProjectSettings2 settings;

    public z93(VisualGDB.VisualGDBProjectSettings2 settings)
    {
        this.settings = settings;
    }

    public VisualGDB.VisualGDBProjectSettings2 b_2() => settings;

    public void Dispose() => settings.SaveOrThrow();
}

namespace VisualGDB
{
    public partial class VisualGDBProjectSettings2
    {
        public CodeSenseSettings CodeSense = new CodeSenseSettings();
    }

    public partial class CodeSenseSettings
    {
        public string CFLAGS;
        public string CXXFLAGS;
        public CppProjectEngine.Interfaces.CodeAnalyzerSettings CodeAnalyzerSettings;
        public ExtraCodeSenseSettings ExtraSettings = new ExtraCodeSenseSettings();
    }

    public partial class ExtraCodeSenseSettings
    {
        public CppProjectEngine.Interfaces.HeaderDiscoverySettings DiscoverySettings;
    }
}
