// Stand-ins for the back end's start-up helpers that the package host calls (obfuscated gp5, ll2, xt3, g85, nt2, c52, f32, of2, hm3,
// sx3), the launch patcher (DebugLaunchInterceptor) and the project helpers of the debug launch (VisualGDB back end).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

/// <summary>Start-up initialisers of the back end; nothing to set up here.</summary>
public static partial class gp5
{
    public static void g()
    {
    }
}

public static partial class ll2
{
    public static void j()
    {
    }
}

/// <summary>String helpers: v1 is the part before the first separator (the whole string without one).</summary>
public static partial class xt3
{
    public static string v1(string text, char separator, string fallback)
    {
        if (text == null)
            return fallback;
        int index = text.IndexOf(separator);
        return index < 0 ? text : text.Substring(0, index);
    }
}

/// <summary>The product name that the back end shows.</summary>
public static partial class g85
{
    public static string z2;
}

/// <summary>The workaround for another extension's editor hooks: with that extension absent there is nothing to install.</summary>
public partial class nt2
{
    static readonly nt2 instance = new nt2();

    public static nt2 e() => instance;

    /// <summary>Returns an error text, or null when nothing failed.</summary>
    public string d(DTE dte, IntPtr mainWindow) => null;
}

/// <summary>The debug engine's pause between a resume and the next break-in, in milliseconds.</summary>
public static partial class c52
{
    public static int m7;
}

/// <summary>The back end's output switches: verbose output, and backups of the makefiles it rewrites.</summary>
public static partial class f32
{
    public static bool VerboseOutput, BackupMakefiles = true;

    public static void d(bool enable, bool save) => VerboseOutput = enable;

    public static void i(bool enable, bool save) => BackupMakefiles = enable;
}

/// <summary>A start-up offer of the licence machinery; it never applies.</summary>
public static partial class of2
{
    public static bool n() => false;

    public static bool h() => false;

    public static void a()
    {
    }
}

/// <summary>The shell's command helper over the package object (the package, typed as object here).</summary>
public partial class hm3
{
    public hm3(object package)
    {
    }
}

/// <summary>The back end's global services as the package hands them to the host.</summary>
public partial interface sx3 : VisualGDB.IGlobalServices
{
}

public partial interface IGenericIDEWithGUI
{
}

public partial class AboutWindow
{
}

public enum CommonMessageBoxButtons
{
    OK,
    YesNo,
}

public delegate bool SessionState(string exePath, string arguments, out string options);

public delegate bool WorkspaceState(string settingsFile, string arguments, out string infoFile);

/// <summary>
/// The launch patcher: it asks the two callbacks whether the IDE's own launches go to the GDB engine. Plain stand-in: it keeps
/// what it was given; the IDE's debugger is not patched here.
/// </summary>
public partial class DebugLaunchInterceptor
{
    static readonly DebugLaunchInterceptor instance = new DebugLaunchInterceptor();

    public SessionState Redirect { get; private set; }
    public WorkspaceState SaveLaunchInfo { get; private set; }

    public static DebugLaunchInterceptor GetInstance() => instance;

    public void Install(IVsDebugger debugger, SessionState redirect, WorkspaceState saveLaunchInfo, string placeholderExe, Guid engine, Guid portSupplier)
    {
        Redirect = redirect;
        SaveLaunchInfo = saveLaunchInfo;
    }
}

/// <summary>Finds the project of the solution that owns a settings file: the one in whose folder the file lies.</summary>
public static partial class ProjectLocator
{
    public static Project FindProject(DTE dte, string settingsFile)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
        foreach (Project project in dte.Solution.Projects)
        {
            string projectFile = project.FullName;
            if (!string.IsNullOrEmpty(projectFile) && string.Equals(Path.GetDirectoryName(projectFile), dir, StringComparison.OrdinalIgnoreCase))
                return project;
        }
        return null;
    }
}

/// <summary>What "launch without debugging" reads: the project and its debug settings.</summary>
public partial class LaunchInfo
{
    public string ProjectName;
    public VisualGDB.VisualGDBProjectSettings2 Settings;
}

public static partial class LaunchInfoBuilder
{
    public static LaunchInfo Create(VisualGDB.IdeProjectInfo project, VisualGDB.VisualGDBProjectSettings2 settings) => new LaunchInfo { ProjectName = project?.ToString(), Settings = settings };
}

/// <summary>A project of the solution that the IDE does not build as C/C++ (a folder or a foreign project).</summary>
public partial interface ExternalProject : Project
{
}

/// <summary>A C/C++ project's files as the back end lists them.</summary>
public partial class ProjectWrapper
{
    public readonly List<VisualGDB.Interfaces.Plugins.IProjectFile> AllFileObjects = new List<VisualGDB.Interfaces.Plugins.IProjectFile>();
}

public static partial class ProjectWrapperFactory
{
    public static ProjectWrapper Create(Solution solution, Project project)
    {
        var wrapper = new ProjectWrapper();
        AddItems(wrapper, project.ProjectItems);
        return wrapper;
    }

    static void AddItems(ProjectWrapper wrapper, ProjectItems items)
    {
        if (items == null)
            return;
        foreach (ProjectItem item in items)
        {
            if (item.FileCount > 0 && File.Exists(item.FileNames[1]))
                wrapper.AllFileObjects.Add(new ProjectFile(item.FileNames[1]));
            AddItems(wrapper, item.ProjectItems);
        }
    }

    class ProjectFile : VisualGDB.Interfaces.Plugins.IProjectFile
    {
        public ProjectFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        /// <summary>The IDE's own item list holds no per-configuration exclusions.</summary>
        public bool IsExcludedFromBuild(string configurationName) => false;
    }
}

public static partial class EnumerableTools
{
    public static TOut[] SelectWhere<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> selector, Func<TOut, bool> filter) => items.Select(selector).Where(filter).ToArray();
}

/// <summary>Finds an installed JDK: JAVA_HOME when it names a folder with bin/java.</summary>
public static partial class JdkLocator
{
    public static string FindJdk()
    {
        string home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (string.IsNullOrEmpty(home) || !(File.Exists(Path.Combine(home, "bin", "java")) || File.Exists(Path.Combine(home, "bin", "java.exe"))))
            throw new FileNotFoundException("No JDK found (JAVA_HOME)");
        return home;
    }
}

namespace VisualGDB.Add_In
{
    /// <summary>A saved Quick Debug setup; the Quick Debug window (not rebuilt) sets the last one used.</summary>
    public partial class QuickDebugPreset
    {
        public static bool InterceptNormalDebugging;
        public static QuickDebugPreset LastUsedPreset;

        public string SavedFileName;
    }
}

namespace VisualGDB
{
    public partial class GDBSessionLaunchOptions
    {
        public Add_In.QuickDebugPreset QuickDebugPreset;
        public string PresetFileName;
    }
}
