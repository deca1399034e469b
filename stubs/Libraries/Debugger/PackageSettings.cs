// Stands in for the package's settings objects that the debugger integration reads (VisualGDB): the language
// service switches, the command manager's switch, and the task, value and memory windows it opens.
using System;

namespace VisualGDB
{
	/// <summary>One setting; OnValueChanged tells its listeners that it changed.</summary>
	public partial class SettingEntry
	{
		public event Action ValueChanged;

		public void OnValueChanged() => ValueChanged?.Invoke();
	}

	public partial class PackageSettings
	{
		public SettingEntry CppLanguageServiceEnabledByDefault = new SettingEntry();

		public CommandManagerSettings CommandManager = new CommandManagerSettings();

		/// <summary>Raised with the project (null: all projects) whose language service settings must be read again.</summary>
		public event Action<string> LanguageServiceSettingsInvalidated;

		public void InvalidateLangaugeServiceSettingsForProject(string projectName) => LanguageServiceSettingsInvalidated?.Invoke(projectName);

		public partial class CommandManagerSettings
		{
			public bool Enabled = true;
		}
	}

	/// <summary>Plain stand-in for the GUI library's value windows (WPF): it makes none.</summary>
	public partial class ValueWindowFactory
	{
		public IValueWindow Create(ValueWindowRequest request, IOutputPane output) => null;
	}

	/// <summary>The memory pane of the debugger.</summary>
	public partial class MemoryPaneHost
	{
		public int ResetCount { get; private set; }

		public void Reset() => ResetCount++;
	}

	/// <summary>Plain stand-in for the GUI library's task list control (WPF).</summary>
	public partial class TaskListModel
	{
	}
}
