/*
 * Extends CommandBatch with a third, plain run command whose visibility and enabled state follow
 * extraHost.Document and are refreshed on Saved. Running it calls extraHost.OnDocumentChanged, and
 * any exception goes to ErrorReporter.x instead of escaping the handler. Commands returns the base
 * pair plus the run command.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using Dravidor.Core.Tools;

internal class ProjectMenuCommandGroup : CommandBatch
{
	private readonly MenuCommand runCommand;

	private readonly ExtraCommandHost extraHost;

	public ProjectMenuCommandGroup(ExtraCommandHost host, ToolCommandSet primaryCommandId, ToolCommandSet itemListCommandId, ToolCommandSet runCommandId)
		: base(host, primaryCommandId, itemListCommandId)
	{
		this.extraHost = host;
		this.runCommand = new MenuCommand(this.OnRunCommand, new CommandID(typeof(ToolCommandSet).GUID, (int)runCommandId));
		// This UpdateState is separate from the base class's private one, which already ran for
		// the primary command.
		this.UpdateState();
		this.extraHost.Saved += this.OnStateChanged;
	}

	private void UpdateState()
	{
		CommandState state = this.extraHost.Document;
		this.runCommand.Enabled = state == CommandState.State2;
		this.runCommand.Visible = state != CommandState.State0;
	}

	private void OnRunCommand(object sender, EventArgs e)
	{
		try
		{
			this.extraHost.OnDocumentChanged();
		}
		catch (Exception ex)
		{
			ErrorReporter.x(ex);
		}
	}

	public override MenuCommand[] Commands => base.Commands.AppendSlow(this.runCommand).ToArray();

	private void OnStateChanged(object sender, EventArgs e)
	{
		this.UpdateState();
	}
}
