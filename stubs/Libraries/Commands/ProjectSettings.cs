// Stand-in for the debugger back end's project settings model and project nodes (VisualGDB): a project's
// .vgdbsettings file as XML, its custom shortcuts and alternate debugger setups, and the project node that hosts them.
using System;
using System.Xml.Serialization;
using DravidorDevGUI.Terminal;

namespace VisualGDB
{
    public partial class VisualGDBProjectSettings2
    {
        /// <summary>The file the settings were loaded from, where SaveOrThrow writes them back.</summary>
        [XmlIgnore]
        public string SavedFileName;

        public ProjectSubtype Subtype;

        public string ProjectExtension;

        public CustomShortcutSettings CustomShortcuts = new CustomShortcutSettings();

        public AlternateDebuggerSetup[] DebuggerSetups;

        public string SelectedDebuggerSetupName;

        public SmartTerminalSettings SmartTerminalSettings;

        public ProjectPreferences Preferences = new ProjectPreferences();

        public void SaveOrThrow()
        {
            BSPEngine.XmlTools.SaveObject(this, SavedFileName ?? throw new InvalidOperationException("The settings were not loaded from a file"));
        }
    }

    /// <summary>What a project built by the extension itself targets.</summary>
    public enum ProjectSubtype
    {
        Unknown,
        Embedded,
        Linux,
    }

    public partial class ProjectPreferences
    {
        public TerminalPreferences Terminal;
    }

    public partial class CustomShortcutSettings
    {
        public CustomShortcut[] Shortcuts;
    }

    /// <summary>A command line that the project's shortcut menu runs in the project's folder.</summary>
    public partial class CustomShortcut
    {
        public string Name;
        public string Command;
        public string Arguments;
    }

    /// <summary>Another way of starting the debugger for the project, picked by name.</summary>
    public partial class AlternateDebuggerSetup
    {
        public string CommandName;
        public bool EmbeddedAttach;
    }

    /// <summary>A project node of the solution as the back end loads it.</summary>
    public abstract partial class ProjectLoadEvent
    {
        public abstract ProjectModel d1();
    }

    /// <summary>A hierarchy of the extension's own project system; g2 is its project node.</summary>
    public partial interface ProjectHierarchy
    {
        ProjectLoadEvent g2 { get; }
    }

    public partial class ProjectLoadMonitor
    {
        /// <summary>A project node was loaded or reloaded.</summary>
        public event Action<ProjectLoadEvent> b;

        /// <summary>A project was added to the solution.</summary>
        public event Action<EnvDTE.Project> i;

        /// <summary>A project hierarchy was opened (the flag: added to an open solution).</summary>
        public event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> e_2;

        /// <summary>A project hierarchy is closing (the flag: removed from an open solution).</summary>
        public event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> i_2;

        /// <summary>The solution was opened.</summary>
        public event Action c_2;

        /// <summary>The solution was closed.</summary>
        public event Action b_2;
    }

    /// <summary>A project node that keeps its settings in memory and saves them itself.</summary>
    public abstract partial class ProjectSettingsHost : ProjectLoadEvent
    {
        /// <summary>Subscribes to changes of the settings.</summary>
        public abstract void x1(EventHandler handler);

        /// <summary>The settings.</summary>
        public abstract VisualGDBProjectSettings2 z1();

        /// <summary>The IDE-level information for editing the properties of a configuration (null: the active one).</summary>
        public abstract Backend.Subsystems.IDELevelProjectInfoForPropertyEditing u1_4_2_2_2(object configuration);

        /// <summary>Marks the settings as changed.</summary>
        public abstract void r2();

        /// <summary>Writes the settings to the project's remote copies.</summary>
        public abstract void h();
    }

    public partial class VisualGDBSettings
    {
        public partial class CommonSettings
        {
            /// <summary>Which projects the project-specific menus take their entries from.</summary>
            public enum ProjectScopeFilter
            {
                GlobalOnly,
                SingleStartupProject,
                OnlySelectedProject,
            }

            public GUISettings GUI = new GUISettings();

            public partial class GUISettings
            {
                public ProjectScopeFilter CustomShortcutScope;
            }
        }
    }
}
