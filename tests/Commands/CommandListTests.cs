/*
 * Tests the package's menu commands that are built from lists of items. One is a dynamic list that
 * shows one item per slot and runs the chosen one. The other is a group of a combo box, its list
 * and a run button, all driven by a host. The fake items and the fake host count their runs and
 * can throw. Host.Raise fires both events, after which the group's commands reflect the host's new
 * states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Xunit;

namespace Tests.Commands
{
    public class CommandListTests
    {
        class Item : ICommandItem
        {
            public readonly string Name;
            public int Runs;
            public Exception Failure;
            public Item(string name) { Name = name; }
            /// <summary>
            /// The run is counted before the throw, so a failed run still shows in Runs.
            /// </summary>
            public void Execute() { Runs++; if (Failure != null) throw Failure; }
            public override string ToString() => Name;
        }

        class Items : ItemSource
        {
            public ICommandItem[] Helpers { get; set; }
        }

        class Host : ExtraCommandHost
        {
            public object[] Items { get; set; }
            public object Current { get; set; }
            public CommandState Editor { get; set; }
            public CommandState Document { get; set; }
            public int Runs;
            public event EventHandler Changed;
            public event EventHandler Saved;
            public Exception Failure;
            public void OnDocumentChanged() { Runs++; if (Failure != null) throw Failure; }
            public void Raise() { Changed?.Invoke(this, EventArgs.Empty); Saved?.Invoke(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Returns the only command with this id, cast to OleMenuCommand; Single throws if there
        /// are none or several.
        /// </summary>
        static OleMenuCommand Find(MenuCommand[] commands, ToolCommandSet id) => (OleMenuCommand)commands.Single(c => c.CommandID.ID == (int)id);

        [Fact]
        public void TheDynamicListShowsOneItemASlotAndRunsTheChosenOne()
        {
            var first = new Item("Flash");
            var second = new Item("Reset") { Failure = new InvalidOperationException("no device") };
            var cmd = new SimpleCommand(new Items { Helpers = new ICommandItem[] { first, second } }, PackageCommandSet.CustomShortcutList);
            // Slot ids follow the base id, one per item: base + 1 is the second item, "Reset", as
            // the asserts below show.
            int baseId = (int)PackageCommandSet.CustomShortcutList;

            Assert.True(cmd.DynamicItemMatch(baseId + 1));
            // Invoke runs the item of the slot just matched, here "Reset". Its exception does not
            // reach the test, which goes on to the next lines.
            cmd.Invoke(null);
            Assert.Equal(0, first.Runs);
            Assert.Equal(1, second.Runs);
            // Even after the chosen item failed, the menu's next opening starts from the first slot.
            int unused = cmd.OleStatus;
            Assert.Equal("Flash", cmd.Text);
            Assert.True(cmd.Visible);

            // A slot without an item is hidden, and ids past the list's range belong to no slot.
            Assert.False(cmd.DynamicItemMatch(baseId + 2));
            Assert.False(cmd.DynamicItemMatch((int)PackageCommandSet.SolutionMenu));
        }

        [Fact]
        public void TheComboListsItemsUnderUniqueNamesSelectsByNameAndRunsTheCurrentItem()
        {
            var debug = new Item("Debug");
            var debug2 = new Item("Debug");
            // Items are shown by their ToString names, and two of them share "Debug".
            var host = new Host { Items = new object[] { debug, debug2 }, Editor = CommandState.State2, Document = CommandState.State0 };
            var group = new ProjectMenuCommandGroup(host, ToolCommandSet.DebuggerSetupCombo, ToolCommandSet.DebuggerSetupComboList, ToolCommandSet.DebuggerSetupRun);
            MenuCommand[] commands = group.Commands;
            // One command each for the combo box, its list and the run button.
            Assert.Equal(3, commands.Length);

            // A native buffer with room for one VARIANT receives the list that the command writes
            // out, and it is freed whatever happens.
            IntPtr variant = Marshal.AllocHGlobal(64);
            try
            {
                Find(commands, ToolCommandSet.DebuggerSetupComboList).Invoke(null, variant);
                // A repeated name gets " (#n)" counted from its second use, so the list reads
                // "Debug", then "Debug (#2)".
                Assert.Equal(new[] { "Debug", "Debug (#2)" }, (string[])Marshal.GetObjectForNativeVariant(variant));
            }
            finally
            {
                Marshal.FreeHGlobal(variant);
            }

            OleMenuCommand combo = Find(commands, ToolCommandSet.DebuggerSetupCombo);
            // A listed name selects its item: "Debug (#2)" picks the second of the two Debug
            // items.
            combo.Invoke("Debug (#2)", IntPtr.Zero);
            Assert.Same(debug2, host.Current);
            // A name that is not in the list becomes the current value as the typed string itself.
            combo.Invoke("Typed by hand", IntPtr.Zero);
            Assert.Equal("Typed by hand", host.Current);

            // The run button follows the host's state: hidden, then enabled once the host says so.
            MenuCommand run = commands.Single(c => c.CommandID.ID == (int)ToolCommandSet.DebuggerSetupRun);
            Assert.False(run.Visible);
            // With Document at State2 and Editor at State1, and after the host raises its events,
            // the run button is shown and enabled. The combo box is shown but disabled.
            host.Document = CommandState.State2;
            host.Editor = CommandState.State1;
            host.Raise();
            Assert.True(run.Visible && run.Enabled);
            Assert.True(combo.Visible);
            Assert.False(combo.Enabled);
            run.Invoke();
            Assert.Equal(1, host.Runs);
        }

        [Fact]
        public void TheComboShowsTheCurrentItemAndARunFailureIsReportedNotThrown()
        {
            // With no items, the combo box writes out the current item's name, and the host throws
            // when it runs.
            var host = new Host { Items = new object[0], Current = new Item("Attach"), Document = CommandState.State2, Failure = new InvalidOperationException("no device") };
            var group = new ProjectMenuCommandGroup(host, ToolCommandSet.DebuggerSetupCombo, ToolCommandSet.DebuggerSetupComboList, ToolCommandSet.DebuggerSetupRun);
            IntPtr variant = Marshal.AllocHGlobal(64);
            try
            {
                Find(group.Commands, ToolCommandSet.DebuggerSetupCombo).Invoke(null, variant);
                Assert.Equal("Attach", Marshal.GetObjectForNativeVariant(variant));
            }
            finally
            {
                Marshal.FreeHGlobal(variant);
            }

            // The run's exception does not escape Invoke, and the host still counts one run.
            group.Commands.Single(c => c.CommandID.ID == (int)ToolCommandSet.DebuggerSetupRun).Invoke();
            Assert.Equal(1, host.Runs);
        }
    }
}
