using EnvDTE;
using VisualGDB;

/// <summary>
/// What the command handlers and the editor's project tracker read from the package host.
/// </summary>
internal partial class IdePackageHost
{
    internal CustomShortcutProvider ShortcutProvider => shortcutProvider;

    /// <summary>
    /// The IDE-level description of a project that the back end has no model of: the DTE project
    /// itself.
    /// </summary>
    internal IdeProjectInfo GetProjectInfo(Project project, bool forBuilding) => new DteProjectInfo(project);

    private class DteProjectInfo : IdeProjectInfo
    {
        public readonly Project Project;

        public DteProjectInfo(Project project)
        {
            Project = project;
        }
    }
}

/// <summary>
/// Builds the options of a debug session that starts a project with one of its alternate
/// debugger setups.
/// </summary>
internal static class DebugLaunchHelper
{
    public static GDBSessionLaunchOptions CreateLaunchOptions(IdePackageHost host, Project project, string debuggerSetupName)
    {
        return new GDBSessionLaunchOptions { ProjectFile = project.FullName, DebuggerSetupName = debuggerSetupName };
    }
}
