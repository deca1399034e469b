using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualGDB.VSPackage
{
	public partial class VisualGDBPackageCommon
	{
		ProjectCommandRouter commandManager;

		/// <summary>
		/// The package's command router, made on first use over the package's command service and
		/// the IDE's selection monitor. Until the command handlers register the list commands, each
		/// has a placeholder.
		/// </summary>
		internal ProjectCommandRouter CommandManager => commandManager ?? (commandManager = new ProjectCommandRouter(
			GetService<IMenuCommandService, OleMenuCommandService>(),
			GetService<SVsShellMonitorSelection, IVsMonitorSelection>(),
			new[]
			{
				new CommandEntry(PackageCommandSet.CustomShortcutList),
				new CommandEntry(ToolCommandSet.DebuggerSetupCombo),
				new CommandEntry(ToolCommandSet.DebuggerSetupComboList),
				new CommandEntry(ToolCommandSet.DebuggerSetupRun),
			}));
	}
}
