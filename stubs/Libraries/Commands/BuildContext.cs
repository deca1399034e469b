// Stand-in for the debugger back end's build subsystem (VisualGDB.Backend.Subsystems and the global build context
// ProjectContext): finds and loads a project's settings file and builds the context that runs its custom shortcuts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DravidorDevGUI.Terminal;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>The build context of one project: its settings, the IDE-level information it was built for, and its shortcuts.</summary>
public partial class ProjectContext : IDisposable
{
    private readonly VisualGDBProjectSettings2 settings;

    private IDELevelProjectInfoForBuilding info;

    public readonly ShortcutRunner Shortcuts;

    public bool IsDisposed { get; private set; }

    public ProjectContext(VisualGDBProjectSettings2 settings, object toolchain, IDELevelProjectInfoForBuilding info, bool loadShortcuts, object logger, BuildFlags flags, object cache)
    {
        this.settings = settings;
        this.info = info;
        Shortcuts = new ShortcutRunner(this, loadShortcuts ? settings.CustomShortcuts?.Shortcuts : null);
    }

    /// <summary>The IDE-level information the context was built for.</summary>
    public IDELevelProjectInfoForBuilding m() => info;

    /// <summary>Takes newer IDE-level information without rebuilding the context.</summary>
    public void k(IDELevelProjectInfoForPropertyEditing newInfo) => info = newInfo;

    /// <summary>The folder of the project's settings file.</summary>
    public string w4 => Path.GetDirectoryName(settings.SavedFileName);

    /// <summary>The build folder, relative to w4 (null: w4 itself).</summary>
    public string s1() => null;

    /// <summary>Adds the project's artifacts that a terminal can use.</summary>
    public void p(List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> artifacts)
    {
        artifacts.Add(new ProjectLevelSmartTerminalContext.FolderArtifact());
    }

    public void Dispose() => IsDisposed = true;

    public partial class ShortcutRunner
    {
        private readonly ProjectContext owner;

        private readonly CustomShortcut[] shortcuts;

        public ShortcutRunner(ProjectContext owner, CustomShortcut[] shortcuts)
        {
            this.owner = owner;
            this.shortcuts = shortcuts ?? new CustomShortcut[0];
        }

        public int GetCount() => shortcuts.Length;

        public string GetName(int index) => shortcuts[index].Name;

        /// <summary>Starts the shortcut's command in the project's folder and returns the process.</summary>
        public Process Run(int index)
        {
            var shortcut = shortcuts[index];
            return Process.Start(new ProcessStartInfo(shortcut.Command, shortcut.Arguments ?? "") { WorkingDirectory = owner.w4, UseShellExecute = false });
        }
    }
}

/// <summary>Whether the startup project is a GDB project and how it is built.</summary>
public enum SettingsState
{
    Unknown,
    NOT_GDB,
    OTHER,
    XC_BSP_OTHER,
    BUILD_MYSELF,
    VisualGDBProject = BUILD_MYSELF,
}

public static partial class ProjectConfigHelper
{
    /// <summary>True when the project targets a known platform.</summary>
    public static bool d(VisualGDBProjectSettings2 settings) => settings != null && settings.Subtype != ProjectSubtype.Unknown;

    /// <summary>True when the project's platform is not known.</summary>
    public static bool f(VisualGDBProjectSettings2 settings) => settings != null && settings.Subtype == ProjectSubtype.Unknown;

    /// <summary>True for a Linux project.</summary>
    public static bool a(VisualGDBProjectSettings2 settings) => settings != null && settings.Subtype == ProjectSubtype.Linux;
}

namespace VisualGDB.Backend.Subsystems
{
    [Flags]
    public enum BuildFlags
    {
        None = 0,
    }

    /// <summary>The IDE's view of a project that a build uses: the configuration and platform overrides.</summary>
    public partial class IDELevelProjectInfoForBuilding
    {
        public string ConfigurationNameOverride;
        public string ExplicitPlatformName;
    }

    public partial class IDELevelProjectInfoForPropertyEditing : IDELevelProjectInfoForBuilding
    {
    }

    public static partial class BuildInfoFactory
    {
        public static IDELevelProjectInfoForBuilding b(IdeProjectInfo project, bool activeConfiguration) => new IDELevelProjectInfoForBuilding();
    }

    public static partial class IdeProjectInfoConverter
    {
        public static IdeProjectInfo a(ProjectModel model) => model as IdeProjectInfo;
    }

    public partial struct ProjectSettingsFileInfo
    {
        public string SettingsFile;
        public bool SettingsFileExists;
    }

    /// <summary>A project's file and its active configuration.</summary>
    public partial class ProjectFileDescription
    {
        public string ProjectFile;
        public string Configuration;
    }

    public static partial class ProjectFileResolver
    {
        public static ProjectFileDescription q(EnvDTE.Project project, bool includeUnloaded, object cache)
            => new ProjectFileDescription { ProjectFile = project.FullName, Configuration = project.ConfigurationManager?.ActiveConfiguration?.ConfigurationName };
    }

    public static partial class ProjectSettingsFileLocator
    {
        /// <summary>The settings of a configuration are the file "Project-Configuration.vgdbsettings" beside the project.</summary>
        public static ProjectSettingsFileInfo d(ProjectFileDescription project)
        {
            string file = Path.Combine(Path.GetDirectoryName(project.ProjectFile), Path.GetFileNameWithoutExtension(project.ProjectFile) + "-" + project.Configuration + ".vgdbsettings");
            return new ProjectSettingsFileInfo { SettingsFile = file, SettingsFileExists = File.Exists(file) };
        }
    }

    public static partial class ProjectSettingsLoader
    {
        public static VisualGDBProjectSettings2 e(ProjectSettingsFileInfo info)
        {
            var settings = BSPEngine.XmlTools.LoadObject<VisualGDBProjectSettings2>(info.SettingsFile);
            settings.SavedFileName = info.SettingsFile;
            return settings;
        }
    }

    public static partial class FileTimestampProvider
    {
        public static DateTime s(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
    }
}

namespace VisualGDB
{
    public static partial class ProjectPathResolver
    {
        /// <summary>The folder <paramref name="relative"/> under <paramref name="baseDirectory"/>.</summary>
        public static DravidorDevTools.Documents.DocumentPath a(string baseDirectory, string relative)
            => new DravidorDevTools.Documents.DocumentPath(relative == null ? baseDirectory : Path.Combine(baseDirectory, relative));
    }
}
