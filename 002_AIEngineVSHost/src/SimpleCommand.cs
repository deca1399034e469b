/*
 * Serves a range of dynamic menu command IDs, starting at commandId, with one OleMenuCommand; each
 * ID maps to an entry of itemSource.Helpers by its offset. DynamicItemMatch records the ID the
 * shell asks about. OleStatus and invocation then act on that ID and reset it to 0.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using Dravidor.Core.Tools;

internal class SimpleCommand : OleMenuCommand
{
	public override string Text
	{
		get
		{
			return base.Text;
		}
		set
		{
			base.Text = value;
		}
	}

	/// <summary>
	/// The handler casts sender because the base constructor call cannot reference this.
	/// </summary>
	public SimpleCommand(ItemSource itemSource, PackageCommandSet commandId)
		: base((sender, e) => (sender as SimpleCommand)?.OnInvoked(e), new CommandID(typeof(PackageCommandSet).GUID, (int)commandId))
	{
		this.itemSource = itemSource;
		this.baseCommandId = (int)commandId;
		// A null count leaves the range empty, so FindItem always returns null.
		this.commandCount = NullableHelper.b<PackageCommandSet>(commandId) ?? 0;
	}

	private void OnInvoked(EventArgs e)
	{
		try
		{
			this.FindItem(this.CurrentCommandId)?.Execute();
		}
		catch (Exception ex)
		{
			ErrorReporter.x(ex);
		}
		this.ResetMatch();
	}

	private void ResetMatch()
	{
		base.MatchedCommandId = 0;
	}

	private ICommandItem FindItem(int commandId)
	{
		// Offset example: with baseCommandId 0x100 and commandCount 4, ID 0x102 asks TryGet for
		// index 2, while 0x104 is out of range.
		if (commandId < this.baseCommandId || commandId >= this.baseCommandId + this.commandCount)
		{
			return null;
		}
		// lastRefresh is reset on every lookup, so the list is refetched only after a gap of over
		// 250 ms between lookups, not every 250 ms.
		if ((DateTime.Now - this.lastRefresh).TotalMilliseconds > 250.0)
		{
			this.items = this.itemSource.Helpers;
		}
		this.lastRefresh = DateTime.Now;
		return this.items?.TryGet(commandId - this.baseCommandId);
	}

	private int CurrentCommandId => (base.MatchedCommandId != 0) ? base.MatchedCommandId : this.baseCommandId;

	public override int OleStatus
	{
		get
		{
			ICommandItem item = this.FindItem(this.CurrentCommandId);
			this.Enabled = (this.Visible = item != null);
			this.Text = item?.ToString() ?? "(inactive VisualGDB command)";
			this.ResetMatch();
			return base.OleStatus;
		}
	}

	public override bool DynamicItemMatch(int commandId)
	{
		ICommandItem item = this.FindItem(commandId);
		bool matched = item != null;
		base.MatchedCommandId = (matched ? commandId : 0);
		return matched;
	}

	private readonly ItemSource itemSource;

	private readonly int baseCommandId;

	private readonly int commandCount;

	private DateTime lastRefresh;

	private ICommandItem[] items;
}
