// Stand-in for the GUI library's Smart Terminal contracts (DravidorDevGUI.Terminal): what a project offers a terminal.
using System;
using System.Collections.Generic;

namespace DravidorDevGUI.Terminal
{
    [Flags]
    public enum TerminalProjectSaveFlags
    {
        None = 0,
        RemoteSettingsAlreadyUpdated = 1,
    }

    public partial class SmartTerminalSettings
    {
    }

    public partial class TerminalPreferences
    {
    }

    /// <summary>What a terminal knows about one project: its settings and the user's preferences.</summary>
    public partial class ProjectLevelSmartTerminalContext
    {
        public SmartTerminalSettings Settings;

        public TerminalPreferences LocalPreferences;

        public ProjectLevelSmartTerminalContext(List<IProjectLevelArtifact> artifacts)
        {
        }

        public partial interface IProjectLevelArtifact
        {
        }

        public partial class FolderArtifact : IProjectLevelArtifact
        {
        }
    }

    public abstract partial class SmartTerminalProjectEvent
    {
        /// <summary>The project's settings were reloaded: a terminal drops what it cached.</summary>
        public partial class ProjectReloaded : SmartTerminalProjectEvent
        {
        }

        /// <summary>Asks the terminals to write their state into the context before it is saved.</summary>
        public partial class FillContext : SmartTerminalProjectEvent
        {
            public FillContext(ProjectLevelSmartTerminalContext context)
            {
            }
        }
    }

    /// <summary>A project as the Smart Terminal sees it.</summary>
    public partial interface ISmartTerminalProject
    {
        string Name { get; }
        DravidorDevTools.Documents.DocumentPath BaseDirectory { get; }
        ProjectLevelSmartTerminalContext LastKnownContext { get; }
        event EditChangedHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent;
        void OpenEnvironmentSetEditor();
        void SaveSettings(TerminalProjectSaveFlags flags);
        void MarkDirty();
    }
}

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
    /// <summary>The Smart Terminal page of the project properties (a WPF page); Stub names it.</summary>
    public partial class SmartTerminalSettingsPage
    {
        public partial class Stub
        {
        }
    }

    /// <summary>The custom shortcuts page of the project properties (a WPF page); Stub names it.</summary>
    public partial class CustomShortcutsPropertyPage
    {
        public partial class Stub
        {
        }
    }
}
