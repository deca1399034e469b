/*
 * Builds command items for each project in scope: custom shortcuts read from each project's build
 * context, a configure-shortcuts item per project when no shortcut command could be created, and
 * debugger setup commands with the currently selected one reported through an out parameter.
 * Shortcut commands keep their index and name from creation time and find themselves again by name
 * if the list shifts. A shortcut counts as enabled only while its project is active, in scope and
 * still returns the same build context object. Both command lists come back empty while the
 * CustomShortcuts settings flag is off.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Dravidor.Core.Tools;
using Dravidor.Tools;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages;
using CppProjectEngine.Interfaces;
using DravidorDevTools.Debugging;
using ProjectItem2 = EditorEventHandler.ProjectItem2;

class CustomShortcutProvider
{
	private EditorEventHandler m_EditorEvents;
	private IdePackageHost m_Host;
	public CustomShortcutProvider(EditorEventHandler editorEvents, IdePackageHost host) { m_EditorEvents = editorEvents; m_Host = host; }


	/// <summary>
	/// Runs as an iterator, so nothing is queried until the caller enumerates it. When
	/// includeDisabled is true, the scope preference is replaced with GlobalOnly.
	/// </summary>
	public IEnumerable<IShortcutCommand> GetProjectCustomShortcuts(bool includeDisabled = false)
	{
		if (!SettingsFlags.IsEnabled(SettingsFlags.SettingsFlag.CustomShortcuts, false))
			yield break;

		VisualGDBSettings.CommonSettings.ProjectScopeFilter scopeFilter = PopupServices.Preferences.Get().Common.GUI.CustomShortcutScope;
		if (includeDisabled)
			scopeFilter = VisualGDBSettings.CommonSettings.ProjectScopeFilter.GlobalOnly;

		var projects = m_EditorEvents.GetProjectsInScope(scopeFilter);
		// With more than one project, each command name gets a " (ProjectName)" suffix so that
		// shortcuts with the same name stay distinct, for example "Build (App)".
		bool multipleProjects = projects != null && projects.Length > 1;
		int createdCount = 0;

		foreach (var p in projects.EnsureNotNull())
		{
			ProjectContext context = null;
			int shortcutCount = 0;
			if (p.IsDeactivated)
				continue;

			// If querying fails, the error is reported and the project is skipped. Either context
			// stays null or shortcutCount stays 0.
			try
			{
				context = p.GetBuildContext(false);
				shortcutCount = context?.Shortcuts?.GetCount() ?? 0;
			}
			catch (Exception ex)
			{
				Diagnostics2.Default2.Report(ex, "failed to query custom shortcuts for project");
			}

			if (context == null || shortcutCount <= 0)
				continue;

			for (var tmp = 0; tmp < shortcutCount; tmp++)
			{
				IShortcutCommand cs = null;
				try
				{
					cs = new CustomShortcutCommand(p, tmp, context, multipleProjects ? " (" + p.Name + ")" : null);
					// createdCount counts only successfully created commands, so a project whose shortcuts
					// all failed still triggers the fallback list.
					createdCount++;
				}
				catch (Exception ex)
				{
					Diagnostics2.Default2.Report(ex, "failed to create a custom shortcuts #" + tmp.ToString());
				}

				// cs stays null when the constructor threw. That index is dropped and the loop
				// moves on to the next one.
				if (cs != null)
					yield return cs;
			}
		}

		// The fallback runs only when createdCount is still zero after every project. For example,
		// two projects with 0 and 3 shortcuts yield the 3 shortcut commands and no configure
		// items. The fallback lists every project, deactivated ones included.
		if (createdCount != 0)
			yield break;

		foreach (var p in projects.EnsureNotNull())
			yield return new ConfigureShortcutsCommand(m_Host, p);
	}

	/// <summary>
	/// Only checks that at least one project is in the current scope. It neither counts shortcuts
	/// nor reads the settings flag.
	/// </summary>
	public bool HasCustomShortcuts => !(m_EditorEvents.GetProjectsInScope(PopupServices.Preferences.Get().Common.GUI.CustomShortcutScope).IsNullOrEmpty());

	/// <summary>
	/// selectedCommand becomes the first setup whose CommandName equals its project's
	/// SelectedDebuggerSetupName. Across several projects, the earliest match wins and stays null
	/// if nothing matches.
	/// </summary>
	public CommandItem2[] GetDebuggerSetupCommands(VisualGDBSettings.CommonSettings.ProjectScopeFilter scopeFilter, out ICommandItem selectedCommand)
	{
		selectedCommand = null;
		if (!SettingsFlags.IsEnabled(SettingsFlags.SettingsFlag.CustomShortcuts, false))
			return new CommandItem2[0];

		// Gives an empty list when the selected hierarchy is an
		// IClangCodeSenseCompatibleProjectHost and the scope is GlobalOnly.
		if (m_Host.m_Package.CommandManager.SelectedHierarchy is IClangCodeSenseCompatibleProjectHost && scopeFilter == VisualGDBSettings.CommonSettings.ProjectScopeFilter.GlobalOnly)
			return new CommandItem2[0];

		var result = new List<CommandItem2>();
		foreach (var p in m_EditorEvents.GetProjectsInScope(scopeFilter).EnsureNotNull())
		{
			var debuggerSetups = p.Settings?.DebuggerSetups;
			if (debuggerSetups == null)
				continue;

			string selectedName = p.Settings.SelectedDebuggerSetupName;

			for (var tmp = 0; tmp < debuggerSetups.Length; tmp++)
			{
				var cs = new DebuggerSetupCommand(m_Host, p, debuggerSetups[tmp]);
				result.Add(cs);
				if (selectedCommand == null && debuggerSetups[tmp].CommandName == selectedName)
					selectedCommand = cs;
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Stores the shortcut's index and name at creation, plus the context instance, so later checks
	/// can tell whether the shortcut list or the context has changed.
	/// </summary>
	private class CustomShortcutCommand : IShortcutCommand, ICommandItem
	{
		public readonly ProjectItem2 Item;
		private readonly string m_Suffix;
		private int m_Index;
		private string m_Name;
		private readonly ProjectContext m_Context;

		public CustomShortcutCommand(ProjectItem2 item, int index, ProjectContext context, string suffix)
		{
			Item = item;
			m_Suffix = suffix;
			m_Index = index;
			m_Name = context.Shortcuts.GetName(index);
			m_Context = context;
		}

		/// <summary>
		/// If the name at the stored index is unchanged, this succeeds at once. Otherwise it scans
		/// every entry: two matches give an ambiguity error, none gives a not-defined error, and
		/// exactly one moves m_Index. Example: "Flash" was at index 2, an earlier entry is removed,
		/// GetName(2) now differs, the scan finds it at 1, and m_Index becomes 1.
		/// </summary>
		public bool TryLocate(ProjectContext context, out string error)
		{
			if (context.Shortcuts.GetName(m_Index) != m_Name)
			{
				int found = -1;
				for (int count = context.Shortcuts.GetCount(), i = 0; i < count; i++)
				{
					if (context.Shortcuts.GetName(i) == m_Name)
					{
						if (found >= 0)
						{
							error = "Ambiguous shortcut name: " + m_Name;
							return false;
						}
						found = i;
					}
				}

				if (found < 0)
				{
					error = "The shortcut is no longer defined";
					return false;
				}
				m_Index = found;
			}

			error = null;
			return true;
		}

		public void Execute()
		{
			Diagnostics2.Main.Log(string.Format("Running custom shortcut #{0}...", m_Index));
			// Asks for the context with true, where enumeration used false. A null context or a
			// failed lookup is thrown to the caller.
			var context = Item.GetBuildContext(true) ?? throw new Exception("Failed to obtain the project context for the action");
			if (!TryLocate(context, out var error))
				throw new Exception(error);
			context.Shortcuts.Run(m_Index);
		}

		/// <summary>
		/// Any exception counts as disabled. A context object different from the one captured at
		/// creation disables the command even when names still match. TryLocate here may update
		/// m_Index as a side effect.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				try
				{
					if (Item.IsDeactivated)
						return false;
					if (!Item.IsInScope(PopupServices.Preferences.Get().Common.GUI.CustomShortcutScope))
						return false;
					var context = Item.GetBuildContext(false);
					if (!ReferenceEquals(context, m_Context))
						return false;
					if (!TryLocate(context, out _))
						return false;
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		public override string ToString() => m_Name + m_Suffix;
	}

	/// <summary>
	/// Shown when no shortcut command exists. It opens the custom shortcuts property page for its
	/// project and is enabled while that project is in the current scope.
	/// </summary>
	private class ConfigureShortcutsCommand : IShortcutCommand, ICommandItem
	{
		private readonly IdePackageHost m_Host;
		private ProjectItem2 m_Project;

		public ConfigureShortcutsCommand(IdePackageHost host, ProjectItem2 project)
		{
			m_Host = host;
			m_Project = project;
		}

		public bool IsEnabled => m_Project.IsInScope(PopupServices.Preferences.Get().Common.GUI.CustomShortcutScope);

		public void Execute()
		{
			IdePackageHost.GDBProjectProperties.ExecuteForProject(m_Host, m_Project.Project, typeof(CustomShortcutsPropertyPage.Stub));
		}

		public override string ToString() => "Configure shortcuts for " + m_Project.Name + "...";
	}

	private class DebuggerSetupCommand : CommandItem2, ICommandItem
	{
		private string m_Name;
		private AlternateDebuggerSetup m_Setup;
		private ProjectItem2 m_Project;
		private IdePackageHost m_Host;

		public DebuggerSetupCommand(IdePackageHost host, ProjectItem2 project, AlternateDebuggerSetup setup)
		{
			m_Name = setup.CommandName;
			m_Setup = setup;
			m_Project = project;
			m_Host = host;
		}

		/// <summary>
		/// Builds launch options from the setup's command name and switches to Attach mode when
		/// EmbeddedAttach is set. Failures are reported here, not rethrown.
		/// </summary>
		public void Execute()
		{
			try
			{
				GDBSessionLaunchOptions options = DebugLaunchHelper.CreateLaunchOptions(m_Host, m_Project.Project, m_Name);
				if (m_Setup.EmbeddedAttach)
					options.SpecialStartMode = DebugSessionStartMode.Attach;
				m_Host.LaunchDebugSession(options, false);
			}
			catch (Exception ex)
			{
				ErrorReporter.Report(ex);
			}
		}

		public override string ToString() => m_Name;
	}

	public interface IShortcutCommand : ICommandItem
	{
		bool IsEnabled { get; }
	}
}
