/*
 * Base for a per-project entry that resolves the project's name, DTE object, settings and a cached
 * build context from its IVsHierarchy. Settings come from a ProjectSettingsHost when the hierarchy
 * provides one. Otherwise they are read from the settings file and cached, and LoadSettings reuses
 * the cached object while the file name and timestamp are unchanged. The build context is built
 * from those settings and cached. It is dropped when settings are reloaded from disk, on
 * deactivation, and on refreshIdeInfo calls that see a changed configuration, platform or aliases
 * timestamp. Host change notifications mark the settings stale through OnInvalidated.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.Core.Tools;
using DravidorDevGUI.Terminal;
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

internal partial class EditorEventHandler
{
	public abstract class ProjectItem2
	{
		private readonly EditorEventHandler owner;

		public readonly IVsHierarchy hierarchy;

		public readonly ProjectLoadEvent projectLoadEvent;

		private VisualGDBProjectSettings2 settings;

		/// <summary>
		/// Timestamp of the file the cached settings came from; LoadSettings compares it to skip
		/// rereading an unchanged file.
		/// </summary>
		private DateTime settingsFileTimestamp;

		private DateTime lastSettingsCheck;

		protected bool settingsStale;

		private global::ProjectContext buildContext;

		private DateTime aliasesTimestamp;

		private string name;

		private ProjectSettingsFileInfo settingsFileInfo;

		private bool isDeactivated;

		public VisualGDBProjectSettings2 Settings => GetSettings();

		public string Name
		{
			get
			{
				if (this.name == null && Microsoft.VisualStudio.ErrorHandler.Succeeded(this.hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out var pvar)))
				{
					// Cached only after a successful, non-null read; otherwise name stays null and
					// the read is retried next time.
					this.name = pvar?.ToString();
				}
				return this.name;
			}
		}

		public Project Project
		{
			get
			{
				object pvar;
				Project project = ((!Microsoft.VisualStudio.ErrorHandler.Succeeded(this.hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out pvar))) ? null : (pvar as Project));
				if (project != null)
				{
					return project;
				}
				return null;
			}
		}

		public bool HasCustomSettings
		{
			get
			{
				// A null Settings or CustomShortcuts makes the whole expression null, which ??
				// turns into false.
				if (!Settings?.CustomShortcuts?.Shortcuts.IsNullOrEmpty() ?? false)
				{
					return true;
				}
				return !string.IsNullOrEmpty(Settings?.ProjectExtension);
			}
		}

		public bool IsDeactivated
		{
			get
			{
				return this.isDeactivated;
			}
			private set
			{
				this.isDeactivated = value;
			}
		}

		protected ProjectItem2(EditorEventHandler owner, IVsHierarchy hierarchy)
		{
			// Starts stale so the first GetSettings call locates and loads the settings file.
			this.settingsStale = true;
			this.owner = owner;
			this.hierarchy = hierarchy;
			this.projectLoadEvent = (hierarchy as ProjectHierarchy)?.g2;
			if (this.projectLoadEvent is ProjectSettingsHost settingsHost)
			{
				settingsHost.x1(OnSettingsChanged);
			}
		}

		public abstract void SaveSettings(TerminalProjectSaveFlags flags);

		protected virtual void OnInvalidated()
		{
			this.settingsStale = true;
		}

		private VisualGDBProjectSettings2 GetSettings()
		{
			if (this.projectLoadEvent is ProjectSettingsHost settingsHost)
			{
				return settingsHost.z1();
			}
			// Without a settings host, the cached settings are reused unless they are marked stale
			// or TimeHelper.a returns true for lastSettingsCheck with 3000.0.
			if (!this.settingsStale && !TimeHelper.a(this.lastSettingsCheck, 3000.0))
			{
				return this.settings;
			}
			this.settings = this.LoadSettings();
			// Cleared even when loading returned null, so a missing file is not located again on
			// every call.
			this.settingsStale = false;
			return this.settings;
		}

		public global::ProjectContext GetBuildContext(bool refreshIdeInfo = false)
		{
			// Settings must load first: LoadSettings may dispose buildContext, and the cache check
			// below then sees null and rebuilds.
			VisualGDBProjectSettings2 projectSettings = this.GetSettings();
			if (projectSettings == null)
			{
				return null;
			}
			IDELevelProjectInfoForPropertyEditing iDELevelProjectInfoForPropertyEditing = null;
			// Only when refreshIdeInfo is true does the IDE-level info get refreshed, and only for
			// ProjectSettingsHost projects.
			if (this.projectLoadEvent is ProjectSettingsHost host && refreshIdeInfo)
			{
				iDELevelProjectInfoForPropertyEditing = host.u1_4_2_2_2(null);
				if (iDELevelProjectInfoForPropertyEditing != null)
				{
					IDELevelProjectInfoForBuilding buildingInfo = this.buildContext?.m();
					// A cached context built for a different configuration or platform is
					// discarded and rebuilt with the fresh info.
					if (buildingInfo != null && (iDELevelProjectInfoForPropertyEditing.ConfigurationNameOverride != buildingInfo.ConfigurationNameOverride || iDELevelProjectInfoForPropertyEditing.ExplicitPlatformName != buildingInfo.ExplicitPlatformName))
					{
						this.buildContext = null;
					}
				}
				if (this.aliasesTimestamp != PopupServices.p2.c_2().n.m())
				{
					this.buildContext = null;
				}
			}
			if (this.buildContext == null)
			{
				ProjectModel model = this.projectLoadEvent?.d1();
				IdeProjectInfo projectInfo = (model != null) ? IdeProjectInfoConverter.a(model) : null;
				// Falls back to IDE project info taken from the DTE project when the load event
				// yields no model.
				if (projectInfo == null && Microsoft.VisualStudio.ErrorHandler.Succeeded(this.hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var pvar)) && pvar is Project project)
				{
					projectInfo = this.owner.packageHost.GetProjectInfo(project, true);
				}
				this.aliasesTimestamp = PopupServices.p2.c_2().n.m();
				this.buildContext = new global::ProjectContext(projectSettings, null, iDELevelProjectInfoForPropertyEditing ?? BuildInfoFactory.b(projectInfo, true), true, null, default(BuildFlags), null);
			}
			else if (iDELevelProjectInfoForPropertyEditing != null)
			{
				Diagnostics2.a.m("Recomputing IDE-level info for a cached project context...");
				this.buildContext.k(iDELevelProjectInfoForPropertyEditing);
			}
			return this.buildContext;
		}

		private VisualGDBProjectSettings2 LoadSettings()
		{
			// The file location is looked up again only when stale; a timed recheck reuses the
			// known location and only compares timestamps.
			if (this.settingsStale)
			{
				if (this.hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var pvar) >= 0 && pvar is Project project)
				{
					this.settingsFileInfo = ProjectSettingsFileLocator.d(ProjectFileResolver.q(project, false, null));
				}
				else
				{
					this.settingsFileInfo = default(ProjectSettingsFileInfo);
				}
			}
			this.lastSettingsCheck = DateTime.Now;
			ProjectSettingsFileInfo projectSettingsFileInfo = this.settingsFileInfo;
			// Settings files with this extension yield no settings.
			if (projectSettingsFileInfo.SettingsFile?.EndsWith(".vkrnlrelease") ?? false)
			{
				return null;
			}
			if (projectSettingsFileInfo.SettingsFile == this.settings?.SavedFileName && FileTimestampProvider.s(projectSettingsFileInfo.SettingsFile) == this.settingsFileTimestamp)
			{
				return this.settings;
			}
			// The build context was made from the old settings, so it is disposed before new ones
			// are loaded.
			this.buildContext?.Dispose();
			this.buildContext = null;
			try
			{
				if (!projectSettingsFileInfo.SettingsFileExists)
				{
					return null;
				}
				VisualGDBProjectSettings2 result = ProjectSettingsLoader.e(projectSettingsFileInfo);
				this.settingsFileTimestamp = FileTimestampProvider.s(projectSettingsFileInfo.SettingsFile);
				return result;
			}
			catch (Exception ex)
			{
				Diagnostics2.Default2.c(ex, "failed to load settings for project");
			}
			return null;
		}

		public bool IsInScope(VisualGDBSettings.CommonSettings.ProjectScopeFilter scope)
		{
			switch (scope)
			{
			case VisualGDBSettings.CommonSettings.ProjectScopeFilter.SingleStartupProject:
				return this.owner.packageHost.m_Package.CommandManager.CurrentStartupProject.Hierarchy == this.hierarchy;
			case VisualGDBSettings.CommonSettings.ProjectScopeFilter.OnlySelectedProject:
				return this.owner.packageHost.m_Package.CommandManager.SelectedHierarchy == this.hierarchy;
			default:
				return !this.IsDeactivated;
			}
		}

		protected void Deactivate()
		{
			this.IsDeactivated = true;
			this.buildContext?.Dispose();
			this.buildContext = null;
		}

		private void OnSettingsChanged(object sender, EventArgs e)
		{
			this.OnInvalidated();
		}
	}
}
