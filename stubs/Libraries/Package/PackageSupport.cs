// Stand-ins for the back end's helpers that the package host and its base call: the build log
// and document tracking members, the project-settings checks, the project hierarchy and the code engine's jump popups and events.
using EnvDTE;
using System;
using System.Collections.Generic;
using VisualGDB;

/// <summary>The build log: the back end fills it from the builds' output; nothing builds here, so it keeps no entries.</summary>
public partial class BuildLog
{
    public event EventHandler<BuildLogEntry> EntryAdded;

    public void AddEntryListener(EventHandler<BuildLogEntry> listener) => EntryAdded += listener;

    /// <summary>The solution was closed: the entries of its builds no longer apply (there are none to drop).</summary>
    public void k()
    {
    }
}

public static partial class ProjectConfigHelper
{
    /// <summary>The settings of the project's active configuration, and whether the project is one the extension builds.</summary>
    public static SettingsState LoadFirstVisualGDBSettings(DTE dte, Project project, out VisualGDBProjectSettings2 settings)
    {
        settings = null;
        if (project == null)
            return SettingsState.Unknown;
        return TryLoadSettings(dte, project, out settings) ? SettingsState.VisualGDBProject : SettingsState.NOT_GDB;
    }

    public static bool IsValid(VisualGDBProjectSettings2 settings) => settings != null;

    public static bool IsValidEmbeddedLinuxProject(VisualGDBProjectSettings2 settings) => settings != null && settings.Subtype != ProjectSubtype.Unknown;
}

/// <summary>The project hierarchy of a project the extension builds; its configurations are read again once invalidated.</summary>
public partial class VisualGDBProjectHierarchy
{
    public int ConfigurationVersion { get; private set; }

    public void InvalidateAllConfigurations() => ConfigurationVersion++;
}

namespace VisualGDB
{
    public partial class DocumentManager
    {
        public bool Tracking { get; private set; }

        /// <summary>Starts following the IDE's documents.</summary>
        public void p() => Tracking = true;
    }
}

public partial class CodeJumpsRequest
{
}

public partial class LanguageServiceEventArgs : EventArgs
{
}

namespace CppProjectEngine.CodeJumps
{
    /// <summary>The popup that lists where a symbol is used (a WPF popup in the real library).</summary>
    public partial interface ICodeJumpsPopup
    {
    }

    public partial class CodeJumpNavigator
    {
        public Func<CodeJumpsRequest, ICodeJumpsPopup> PopupFactory;
    }
}

namespace CppProjectEngine
{
    public partial class CppEngineService
    {
        public CodeJumps.CodeJumpNavigator JumpNavigator { get; } = new CodeJumps.CodeJumpNavigator();

        public event EventHandler<LanguageServiceEventArgs> Event;

        public void AddEventHandler(EventHandler<LanguageServiceEventArgs> handler) => Event += handler;
    }
}

namespace VisualGDB
{
    public partial class ProjectLoadMonitor
    {
        /// <summary>The IDE opened a solution.</summary>
        public void RaiseSolutionOpened() => c_2?.Invoke();

        /// <summary>The IDE closed the solution.</summary>
        public void RaiseSolutionClosed() => b_2?.Invoke();

        public void RaiseProjectAdded(EnvDTE.Project project) => i?.Invoke(project);

        public void RaiseHierarchyOpened(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy, bool added) => e_2?.Invoke(hierarchy, added);

        public void RaiseHierarchyClosing(Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy, bool removed) => i_2?.Invoke(hierarchy, removed);
    }
}
