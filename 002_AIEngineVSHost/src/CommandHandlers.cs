using System;
using System.Linq;
using Dravidor.Core.Tools;
using VisualGDB;

/// <summary>
/// Joins the package's list commands to the command router: the custom-shortcut menu (one entry a
/// slot) and the debugger-setup combo box with its run button.
/// </summary>
internal class CommandHandlers
{
    public readonly ShortcutList Shortcuts;

    public readonly DebuggerSetupList DebuggerSetups;

    public CommandHandlers(IdePackageHost host)
        : this(host.m_Package.CommandManager, host.ShortcutProvider, host.EditorEvents)
    {
    }

    internal CommandHandlers(ProjectCommandRouter router, CustomShortcutProvider provider, EditorEventHandler editorEvents)
    {
        Shortcuts = new ShortcutList(provider);
        router.RegisterSimpleCommand(new SimpleCommand(Shortcuts, PackageCommandSet.CustomShortcutList));
        DebuggerSetups = new DebuggerSetupList(provider);
        router.RegisterCommandBatch(new ProjectMenuCommandGroup(DebuggerSetups, ToolCommandSet.DebuggerSetupCombo, ToolCommandSet.DebuggerSetupComboList, ToolCommandSet.DebuggerSetupRun));
        // The setups come from the projects in scope, so they are listed again when those change.
        editorEvents.Changed += (sender, e) => DebuggerSetups.RaiseChanged();
        router.StartupProjectChanged += info => DebuggerSetups.RaiseChanged();
    }

    private static VisualGDBSettings.CommonSettings.ProjectScopeFilter Scope => PopupServices.Preferences.Get().Common.GUI.CustomShortcutScope;

    /// <summary>
    /// The custom shortcuts of the projects in scope that can still run, or the "configure
    /// shortcuts" entries when there are none.
    /// </summary>
    public class ShortcutList : ItemSource
    {
        private readonly CustomShortcutProvider provider;

        public ShortcutList(CustomShortcutProvider provider)
        {
            this.provider = provider;
        }

        public ICommandItem[] Helpers => provider.GetProjectCustomShortcuts().Where(c => c.IsEnabled).ToArray<ICommandItem>();
    }

    /// <summary>
    /// The alternate debugger setups of the projects in scope. The chosen setup is remembered by
    /// name and by its place among the listed setups of that name; until one is chosen, the
    /// projects' selected setup is current. Running launches the current setup.
    /// </summary>
    public class DebuggerSetupList : ExtraCommandHost
    {
        private readonly CustomShortcutProvider provider;

        private string chosenName;

        private int chosenRank;

        private object[] listed = new object[0];

        public DebuggerSetupList(CustomShortcutProvider provider)
        {
            this.provider = provider;
        }

        public event EventHandler Changed;

        public event EventHandler Saved;

        public object[] Items => listed = provider.GetDebuggerSetupCommands(Scope, out _);

        public object Current
        {
            get
            {
                CommandItem2[] setups = provider.GetDebuggerSetupCommands(Scope, out ICommandItem selected);
                return (object)setups.Where(s => s.ToString() == chosenName).ElementAtOrDefault(chosenRank) ?? selected;
            }
            set
            {
                chosenName = value?.ToString();
                chosenRank = listed.Take(Array.IndexOf(listed, value)).Count(s => s.ToString() == chosenName);
                RaiseChanged();
            }
        }

        /// <summary>Hidden while no project in scope has a setup.</summary>
        public CommandState Editor => Items.Length == 0 ? CommandState.State0 : CommandState.State2;

        /// <summary>The run button is disabled while no setup is current.</summary>
        public CommandState Document => Current is ICommandItem ? CommandState.State2 : (Items.Length == 0 ? CommandState.State0 : CommandState.State1);

        public void OnDocumentChanged()
        {
            (Current as ICommandItem)?.Execute();
        }

        public void RaiseChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
            Saved?.Invoke(this, EventArgs.Empty);
        }
    }
}
