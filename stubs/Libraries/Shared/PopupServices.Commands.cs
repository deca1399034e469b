// Stand-in for the GUI library's popup services (PopupServices): the members the command files call. The settings
// editor is a WPF window of the IDE; here opening it is written to the error stream.
using System;
using System.Threading;

public static partial class PopupServices
{
    /// <summary>Runs the action on the GUI thread: posted to the current synchronization context, or run at once without one.</summary>
    public static void c2(Action action)
    {
        SynchronizationContext context = SynchronizationContext.Current;
        if (context == null)
            action();
        else
            context.Post(state => action(), null);
    }

    /// <summary>The GUI services.</summary>
    public static readonly GuiServices p2 = new GuiServices();

    public partial class GuiServices
    {
        private readonly ToolchainServices toolchains = new ToolchainServices();

        private readonly SettingsEditorLauncher settingsEditor = new SettingsEditorLauncher();

        public ToolchainServices c_2() => toolchains;

        public SettingsEditorLauncher i1() => settingsEditor;
    }

    public partial class ToolchainServices
    {
        /// <summary>The toolchain aliases.</summary>
        public readonly AliasTable n = new AliasTable();
    }

    public partial class AliasTable
    {
        private DateTime lastChange = DateTime.Now;

        /// <summary>When the aliases last changed.</summary>
        public DateTime m() => lastChange;
    }

    public partial class SettingsEditorLauncher
    {
        /// <summary>Opens the editor of a project settings file at a page (the page's Stub type).</summary>
        public void j3(string settingsFile, bool modal, Type page)
        {
            Console.Error.WriteLine("Settings editor: " + settingsFile + " at " + page?.DeclaringType?.Name);
        }
    }
}
