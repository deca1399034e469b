/*
 * Adapts a Visual Studio project into a smart-terminal project. It lazily builds a
 * ProjectLevelSmartTerminalContext from the build context and the project's settings, and caches
 * it. SaveSettings first raises a FillContext event so subscribers can update the cached context.
 * It then copies the context's preferences and terminal settings into the settings object and
 * persists them, either through the settings host or through SaveOrThrow. Invalidation drops the
 * cached context and raises ProjectReloaded, so the next read rebuilds it from fresh settings.
 */
using Microsoft.VisualStudio.Shell.Interop;
using DravidorDevGUI.Terminal;
using DravidorDevTools.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.Common_GUI.WPF.Property_pages;

internal partial class EditorEventHandler
{
	private class ProjectContext : ProjectItem2, IDisposable, ISmartTerminalProject
	{
		private ProjectLevelSmartTerminalContext lastKnownContext;

		public DocumentPath BaseDirectory
		{
			get
			{
				try
				{
					// Without settings, GetBuildContext returns null and the next line throws; the
					// catch logs it and the project file's folder is used instead.
					global::ProjectContext buildContext = this.GetBuildContext();
					return ProjectPathResolver.a(buildContext.w4, buildContext.s1());
				}
				catch (Exception ex)
				{
					Diagnostics2.g2.c(ex, "failed to compute base directory for " + base.Name);
				}
				return new DocumentPath(Path.GetDirectoryName(this.Project.FullName));
			}
		}

		public ProjectLevelSmartTerminalContext LastKnownContext
		{
			get
			{
				if (this.lastKnownContext != null)
				{
					return this.lastKnownContext;
				}
				VisualGDBProjectSettings2 settings = base.Settings;
				if (settings == null)
				{
					// Nothing is cached when there are no settings, so the next read tries again.
					return null;
				}
				List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> artifacts = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
				this.GetBuildContext().p(artifacts);
				return this.lastKnownContext = new ProjectLevelSmartTerminalContext(artifacts)
				{
					Settings = settings.SmartTerminalSettings,
					LocalPreferences = settings.Preferences.Terminal
				};
			}
		}

		public ProjectContext(EditorEventHandler owner, IVsHierarchy hierarchy)
			: base(owner, hierarchy)
		{
		}

		public void Dispose()
		{
			base.Deactivate();
		}

		public void ReloadSettings()
		{
			// Saves the current context before invalidating, so its edits are written before the
			// cache is dropped.
			this.SaveSettings(TerminalProjectSaveFlags.None);
			this.OnInvalidated();
		}

		protected override void OnInvalidated()
		{
			base.OnInvalidated();
			this.lastKnownContext = null;
			this.TerminalProjectEvent?.Invoke(this, new SmartTerminalProjectEvent.ProjectReloaded());
		}

		public override string ToString()
		{
			return base.Name;
		}

		public event EditChangedHandler<ISmartTerminalProject, SmartTerminalProjectEvent> TerminalProjectEvent;

		public void OpenEnvironmentSetEditor()
		{
			// The flag makes SaveSettings skip settingsHost.h() before the editor is opened on the
			// saved settings file.
			this.SaveSettings(TerminalProjectSaveFlags.RemoteSettingsAlreadyUpdated);
			PopupServices.p2.i1().j3(base.Settings?.SavedFileName, true, typeof(SmartTerminalSettingsPage.Stub));
		}

		public override void SaveSettings(TerminalProjectSaveFlags flags)
		{
			this.RaiseFillContext();
			VisualGDBProjectSettings2 settings = base.Settings;
			if (settings != null)
			{
				settings.Preferences.Terminal = this.LastKnownContext.LocalPreferences;
				settings.SmartTerminalSettings = this.LastKnownContext.Settings;
				if (base.projectLoadEvent is ProjectSettingsHost settingsHost)
				{
					settingsHost.r2();
					if (!flags.HasFlag(TerminalProjectSaveFlags.RemoteSettingsAlreadyUpdated))
					{
						settingsHost.h();
					}
				}
				else
				{
					settings.SaveOrThrow();
				}
			}
		}

		public void RaiseFillContext()
		{
			SmartTerminalProjectEvent.FillContext fillContext = new SmartTerminalProjectEvent.FillContext(this.LastKnownContext);
			this.TerminalProjectEvent?.Invoke(this, fillContext);
		}

		public void RefreshIfContextCached()
		{
			// Skips the save when no context was built, since SaveSettings would otherwise build
			// one only to store it.
			if (this.lastKnownContext != null)
			{
				this.SaveSettings(TerminalProjectSaveFlags.None);
			}
		}

		public void MarkDirty()
		{
			if (base.projectLoadEvent is ProjectSettingsHost settingsHost)
			{
				settingsHost.r2();
			}
		}
	}
}
