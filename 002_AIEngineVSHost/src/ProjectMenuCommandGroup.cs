using System;
using System.ComponentModel.Design;
using System.Linq;
using Dravidor.Core.Tools;

internal class ProjectMenuCommandGroup : CommandBatch
{
	private readonly MenuCommand runCommand;

	private readonly ExtraCommandHost extraHost;

	public ProjectMenuCommandGroup(ExtraCommandHost b, ToolCommandSet a, ToolCommandSet d, ToolCommandSet c)
		: base(b, a, d)
	{
		this.extraHost = b;
		this.runCommand = new MenuCommand(this.OnRunCommand, new CommandID(typeof(ToolCommandSet).GUID, (int)c));
		// The base constructor calls its own private UpdateState, so the run command needs its own
		// update here.
		this.UpdateState();
		this.extraHost.Saved += this.OnStateChanged;
	}

	private void UpdateState()
	{
		CommandState c = this.extraHost.Document;
		this.runCommand.Enabled = c == CommandState.State2;
		this.runCommand.Visible = c != CommandState.State0;
	}

	private void OnRunCommand(object sender, EventArgs e)
	{
		try
		{
			// Exceptions are reported rather than passed on into the IDE command dispatch.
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
