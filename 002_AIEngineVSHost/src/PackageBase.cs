/*
 * Tracks the startup project and keeps two IDE UI contexts in line with its settings.
 * HandleActiveProjectChange stores the project and hierarchy, loads the first matching settings
 * and passes them to ApplyProjectSettings. ApplyProjectSettings forwards them to the command
 * manager, then sets both context flags, and derived classes may override it.
 * RaiseOnHierarchyChanged notifies subscribers and, only when the solution configuration name
 * differs from the last one seen, invalidates the hierarchy's configurations and reapplies the
 * settings. Missing registry entries are filled in before anything else.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.VSPackage;
using Dravidor.Tools;
using Dravidor.Core.Tools;
using Dravidor.Core.WinExtensions;
using VisualGDB.Common_GUI.WPF.Property_pages;

class PackageBase
{
	protected readonly DTE m_DTE;
	public readonly VisualGDBPackageCommon m_Package;
	readonly UiContextFlag m_VisualGDBProject, m_HasMakeRules;
	internal Project Project;
	IVsHierarchy m_Hierarchy;
	string m_SolutionConfigurationName;
	public event Action<IVsHierarchy> OnHierarchyChanged;
	protected PackageBase(DTE dte, VisualGDBPackageCommon package)
	{
		SettingsRegistry.Current.ProvideMissingEntries();
		LocalSettingsRegistry.Current.ProvideMissingEntries(null);

		m_DTE = dte;
		m_Package = package;

		var monitorSelection = package.GetService<SVsShellMonitorSelection, IVsMonitorSelection>();
		m_VisualGDBProject = new UiContextFlag(monitorSelection, typeof(DebugUiContextGuid).GUID);
		m_HasMakeRules = new UiContextFlag(monitorSelection, typeof(BuildUiContextGuid).GUID);
	}

	/// <summary>
	/// Returns the default key when there is no project, configuration manager or active
	/// configuration.
	/// </summary>
	public ConfigurationKey GetActiveXpcTargetData()
	{
		var config = Project?.ConfigurationManager?.ActiveConfiguration;
		if (config == null)
			return default(ConfigurationKey);
		return new ConfigurationKey(config.ConfigurationName, config.PlatformName);
	}

	public VisualGDBProjectSettings2 GetActiveSettings()
	{
		ProjectConfigHelper.LoadFirstVisualGDBSettings(m_DTE, Project, out var settings);
		return settings;
	}

	protected void HandleActiveProjectChange(ProjectCommandRouter.StartupProjectInfo startupProject)
	{
		Project = startupProject.Project;
		m_Hierarchy = startupProject.Hierarchy;
		HandleActiveProjectChange();
	}

	protected virtual void ApplyProjectSettings(SettingsState state, VisualGDBProjectSettings2 settings, string projectFile)
	{
		m_Package.CommandManager.ApplyStartupProjectChange(state, settings);

		try
		{
			// Both flags are false unless the state is VisualGDBProject. The first also needs
			// valid settings, the second a valid embedded Linux project. Exceptions are swallowed,
			// so the command manager update above still stands.
			m_VisualGDBProject.IsActive = state == SettingsState.VisualGDBProject && ProjectConfigHelper.IsValid(settings);
			m_HasMakeRules.IsActive = state == SettingsState.VisualGDBProject && ProjectConfigHelper.IsValidEmbeddedLinuxProject(settings);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Project may be null, in which case a null file name is passed on. Errors are reported, not
	/// thrown.
	/// </summary>
	public void HandleActiveProjectChange()
	{
		try
		{
			var state = ProjectConfigHelper.LoadFirstVisualGDBSettings(m_DTE, Project, out var settings);
			ApplyProjectSettings(state, settings, Project?.FullName);
		}
		catch (Exception e)
		{
			Diagnostics2.Main.Report(e, "failed to handle startup project change");
		}
	}

	protected void RaiseOnHierarchyChanged(IVsHierarchy hierarchy)
	{
		OnHierarchyChanged?.Invoke(hierarchy);
		var sln = m_DTE.Solution;
		if (sln == null)
			return;

		// m_SolutionConfigurationName starts as null, so the first call with any non-null
		// configuration name reapplies the settings.
		var newConfig = sln.SolutionBuild.ActiveConfiguration.Name;
		if (newConfig == m_SolutionConfigurationName)
			return;

		(m_Hierarchy as VisualGDBProjectHierarchy)?.InvalidateAllConfigurations();
		m_SolutionConfigurationName = newConfig;
		HandleActiveProjectChange();
	}

	/// <summary>
	/// Wraps a UI context cookie obtained once at construction. Value nonzero means active. With a
	/// null selection service, reads return false and writes do nothing.
	/// </summary>
	public class UiContextFlag
	{
		readonly IVsMonitorSelection m_MonitorSelection;
		uint m_Cookie;
		public UiContextFlag(IVsMonitorSelection monitorSelection, Guid target)
		{
			m_MonitorSelection = monitorSelection;
			if (monitorSelection != null)
				monitorSelection.GetCmdUIContextCookie(ref target, out m_Cookie);
		}

		public bool IsActive
		{
			get
			{
				if (m_MonitorSelection == null)
					return false;
				m_MonitorSelection.IsCmdUIContextActive(m_Cookie, out int value);
				return value != 0;
			}
			set
			{
				if (m_MonitorSelection == null)
					return;
				m_MonitorSelection.SetCmdUIContext(m_Cookie, value ? 1 : 0);
			}
		}
	}
}
