/*
 * Drives two Visual Studio menu commands from a CommandHost. The primary command shows
 * host.Current as text and sets it from input. The secondary command supplies the display names of
 * host.Items. GetItemNames rebuilds a name-to-object map on every list request, and
 * OnPrimaryCommand uses that map to turn a chosen name back into its object. The primary command's
 * state follows host.Editor and is refreshed whenever the host raises Changed.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dravidor.Core.Tools;

internal class CommandBatch
{
	protected OleMenuCommand primaryCommand;

	protected OleMenuCommand secondaryCommand;

	private readonly CommandHost host;

	private Dictionary<string, object> itemsByName = new Dictionary<string, object>();

	/// <summary>
	/// Builds a new array on every read; derived classes append their own commands to it.
	/// </summary>
	public virtual MenuCommand[] Commands => new OleMenuCommand[2] { primaryCommand, secondaryCommand };

	public CommandBatch(CommandHost host, ToolCommandSet primaryCommandId, ToolCommandSet itemListCommandId)
	{
		this.host = host;
		primaryCommand = new OleMenuCommand(OnPrimaryCommand, new CommandID(typeof(ToolCommandSet).GUID, (int)primaryCommandId));
		// Lets the primary command take an argument, which arrives as InValue in OnPrimaryCommand.
		primaryCommand.ParametersDescription = "$";
		secondaryCommand = new OleMenuCommand(OnItemListRequested, new CommandID(typeof(ToolCommandSet).GUID, (int)itemListCommandId));
		// Sets the initial state before subscribing, so the command is correct even if Changed
		// never fires.
		this.UpdateState();
		this.host.Changed += OnStateChanged;
	}

	private void UpdateState()
	{
		CommandState state = this.host.Editor;
		// Enabled only in state State2 and hidden only in state State0; other states show a
		// disabled command.
		primaryCommand.Enabled = state == CommandState.State2;
		primaryCommand.Visible = state != CommandState.State0;
	}

	private void OnPrimaryCommand(object sender, EventArgs e)
	{
		if (!(e is OleMenuCmdEventArgs oleMenuCmdEventArgs))
		{
			return;
		}
		if (oleMenuCmdEventArgs.InValue != null)
		{
			// A name from the last list maps back to its object; any other input, such as typed
			// text, is stored as given.
			this.host.Current = this.itemsByName.GetOrDefault(oleMenuCmdEventArgs.InValue.ToString()) ?? oleMenuCmdEventArgs.InValue;
		}
		else if (oleMenuCmdEventArgs.OutValue != IntPtr.Zero)
		{
			object current = this.host.Current;
			if (current != null)
			{
				Marshal.GetNativeVariantForObject(current.ToString(), oleMenuCmdEventArgs.OutValue);
			}
		}
	}

	private string[] GetItemNames()
	{
		object[] items = this.host.Items ?? new object[0];
		this.itemsByName.Clear();
		string[] names = new string[items.Length];
		for (int i = 0; i < items.Length; i++)
		{
			names[i] = items[i].ToString();
			// Duplicate names get a numbered suffix: three items whose ToString is "A" become "A",
			// "A (#2)" and "A (#3)", each keyed separately in itemsByName.
			if (this.itemsByName.ContainsKey(names[i]))
			{
				for (int j = 2; j < 1000; j++)
				{
					string candidate = $"{names[i]} (#{j})";
					if (!this.itemsByName.ContainsKey(candidate))
					{
						names[i] = candidate;
						break;
					}
				}
			}
			this.itemsByName[names[i]] = items[i];
		}
		return names;
	}

	private void OnItemListRequested(object sender, EventArgs e)
	{
		if (e is OleMenuCmdEventArgs oleMenuCmdEventArgs && oleMenuCmdEventArgs.OutValue != IntPtr.Zero)
		{
			Marshal.GetNativeVariantForObject(this.GetItemNames(), oleMenuCmdEventArgs.OutValue);
		}
	}

	private void OnStateChanged(object sender, EventArgs e)
	{
		this.UpdateState();
	}
}
