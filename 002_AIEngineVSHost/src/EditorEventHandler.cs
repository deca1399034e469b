/*
 * Tracks the solution's projects as ProjectContext entries keyed by IVsHierarchy, creating
 * contexts only for hierarchies that IsTerminalProject accepts. The map is rebuilt lazily.
 * Load-monitor events only set projectListStale, and the next GetProjectContexts call enumerates
 * the solution, adds new hierarchies and disposes those no longer present. Startup and selected
 * projects are looked up in the same map and cached by hierarchy. Changed is raised when projects
 * finish loading or unloading, and Dispose unhooks every handler and disposes each context.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.Core.Tools;
using DravidorDevGUI.Terminal;
using System;
using System.Collections.Generic;
using VisualGDB;

internal partial class EditorEventHandler : IDisposable
{
	/// <summary>
	/// Compared with a hierarchy's type GUID in IsTerminalProject.
	/// </summary>
	public static readonly Guid TerminalProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	private IdePackageHost packageHost;

	private readonly IVsSolution solution;

	private ProjectItem2 startupProject;

	private ProjectItem2 selectedProject;

	/// <summary>
	/// Values can be null: hierarchies rejected by CreateContext stay as null entries so they are
	/// not tested again, and WhereNotNullArray filters them out of results.
	/// </summary>
	private Dictionary<IVsHierarchy, ProjectContext> projects = new Dictionary<IVsHierarchy, ProjectContext>();

	private bool projectListStale = true;

	public event EventHandler Changed;

	public EditorEventHandler(IdePackageHost packageHost)
	{
		this.packageHost = packageHost;
		// The solution service is required; construction throws without it.
		this.solution = packageHost.m_Package.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");
		packageHost.m_Package.ProjectLoadMonitor.b += this.OnProjectLoadEvent;
		packageHost.m_Package.ProjectLoadMonitor.i += this.OnProjectAdded;
		packageHost.m_Package.ProjectLoadMonitor.e_2 += this.OnHierarchyAdded;
		packageHost.m_Package.ProjectLoadMonitor.i_2 += this.OnHierarchyRemoved;
		packageHost.m_Package.ProjectLoadMonitor.c_2 += this.OnProjectsLoaded;
		packageHost.m_Package.ProjectLoadMonitor.b_2 += this.OnProjectsUnloaded;
		packageHost.OnHierarchyChanged += this.OnProjectConfigurationChanged;
	}

	public void OnProjectConfigurationChanged(IVsHierarchy hierarchy)
	{
		if (hierarchy != null)
		{
			// Only hierarchies already in the map are reloaded; unknown ones are ignored.
			this.projects.GetOrDefault(hierarchy)?.ReloadSettings();
		}
	}

	public void ReloadProjectSettings(Project project)
	{
		foreach (KeyValuePair<IVsHierarchy, ProjectContext> pair in this.projects)
		{
			if (pair.Value?.Project == project)
			{
				pair.Value.ReloadSettings();
			}
		}
	}

	private static bool IsTerminalProject(IVsHierarchy hierarchy)
	{
		if (hierarchy is ProjectHierarchy)
		{
			// Hierarchies of this type qualify without any type GUID check.
			return true;
		}
		hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out Guid typeGuid);
		return typeGuid == TerminalProjectTypeGuid;
	}

	public ProjectItem2[] GetProjects()
	{
		return this.GetProjectContexts();
	}

	private ProjectContext[] GetProjectContexts()
	{
		if (!this.projectListStale)
		{
			return DataExtensions.WhereNotNullArray(this.projects.Values);
		}
		Guid projectType = default(Guid);
		// Every known hierarchy starts as a removal candidate; those still enumerated are struck
		// off, and the rest are disposed after the loop.
		HashSet<IVsHierarchy> removedHierarchies = new HashSet<IVsHierarchy>(this.projects.Keys);
		if (ErrorHandler.Succeeded(this.solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_ALLINSOLUTION, ref projectType, out IEnumHierarchies enumerator)) && enumerator != null)
		{
			IVsHierarchy[] buffer = new IVsHierarchy[1];
			// Fetches one hierarchy per call and stops on failure, an empty fetch or a null entry.
			while (ErrorHandler.Succeeded(enumerator.Next(1u, buffer, out uint fetched)) && fetched == 1u && buffer[0] != null)
			{
				if (this.projects.ContainsKey(buffer[0]))
				{
					removedHierarchies.Remove(buffer[0]);
				}
				else
				{
					// A new hierarchy gets either a context or a null marker.
					this.projects[buffer[0]] = this.CreateContext(buffer[0]);
				}
			}
		}
		foreach (IVsHierarchy hierarchy in removedHierarchies)
		{
			this.projects.GetOrDefault(hierarchy)?.Dispose();
			this.projects.Remove(hierarchy);
		}
		this.projectListStale = false;
		return DataExtensions.WhereNotNullArray(this.projects.Values);
	}

	private ProjectContext CreateContext(IVsHierarchy hierarchy)
	{
		if (IsTerminalProject(hierarchy))
		{
			return new ProjectContext(this, hierarchy);
		}
		return null;
	}

	public ISmartTerminalProject[] GetTerminalProjects()
	{
		return this.GetProjectContexts();
	}

	public ProjectItem2 GetStartupProject()
	{
		IVsHierarchy hierarchy = this.packageHost.m_Package.CommandManager.CurrentStartupProject.Hierarchy;
		// A cache hit needs the same hierarchy; for a non-terminal startup project startupProject
		// stays null, so each call repeats the map lookup and gets the stored null.
		if (hierarchy == this.startupProject?.hierarchy)
		{
			return this.startupProject;
		}
		if (hierarchy == null)
		{
			this.startupProject = null;
		}
		else
		{
			// Shares the solution map, so this is the same context GetProjects returns, and its
			// entry is pruned at the next rebuild if the solution no longer lists it.
			this.startupProject = this.projects.GetOrInsert(hierarchy, this.CreateContext);
		}
		return this.startupProject;
	}

	public ProjectItem2 GetSelectedProject()
	{
		IVsHierarchy hierarchy = this.packageHost.m_Package.CommandManager.SelectedHierarchy;
		if (hierarchy == this.selectedProject?.hierarchy)
		{
			return this.selectedProject;
		}
		if (hierarchy == null)
		{
			this.selectedProject = null;
		}
		else
		{
			this.selectedProject = this.projects.GetOrInsert(hierarchy, this.CreateContext);
		}
		return this.selectedProject;
	}

	private void InvalidateProjectList()
	{
		this.projectListStale = true;
	}

	public ProjectItem2[] GetProjectsInScope(VisualGDBSettings.CommonSettings.ProjectScopeFilter scope)
	{
		ProjectItem2[] result;
		switch (scope)
		{
		// SingleStartupProject maps to the startup-project lookup and OnlySelectedProject to the
		// selected-project lookup; ProjectItem2.IsInScope compares against the same two sources.
		case VisualGDBSettings.CommonSettings.ProjectScopeFilter.SingleStartupProject:
			result = new ProjectItem2[] { this.GetStartupProject() };
			break;
		case VisualGDBSettings.CommonSettings.ProjectScopeFilter.OnlySelectedProject:
			result = new ProjectItem2[] { this.GetSelectedProject() };
			break;
		default:
			result = this.GetProjects();
			break;
		}
		// Dropping nulls means a missing or non-terminal startup or selected project gives an
		// empty array.
		return DataExtensions.WhereNotNullArray(result);
	}

	public void Dispose()
	{
		this.packageHost.m_Package.ProjectLoadMonitor.b -= this.OnProjectLoadEvent;
		this.packageHost.m_Package.ProjectLoadMonitor.i -= this.OnProjectAdded;
		this.packageHost.m_Package.ProjectLoadMonitor.e_2 -= this.OnHierarchyAdded;
		this.packageHost.m_Package.ProjectLoadMonitor.i_2 -= this.OnHierarchyRemoved;
		this.packageHost.m_Package.ProjectLoadMonitor.c_2 -= this.OnProjectsLoaded;
		this.packageHost.m_Package.ProjectLoadMonitor.b_2 -= this.OnProjectsUnloaded;
		this.packageHost.OnHierarchyChanged -= this.OnProjectConfigurationChanged;
		// Disposing deactivates each context and releases its build context.
		foreach (ProjectContext context in this.projects.Values)
			context?.Dispose();
		this.projects.Clear();
	}

	private void OnProjectLoadEvent(ProjectLoadEvent loadEvent)
	{
		this.InvalidateProjectList();
	}

	private void OnProjectAdded(Project project)
	{
		this.InvalidateProjectList();
	}

	private void OnHierarchyAdded(IVsHierarchy hierarchy, bool addedToOpenSolution)
	{
		this.InvalidateProjectList();
	}

	private void OnHierarchyRemoved(IVsHierarchy hierarchy, bool removedFromOpenSolution)
	{
		if (hierarchy != null)
		{
			// A context that already built its terminal context is saved before the hierarchy
			// goes; the entry itself is disposed at the next list rebuild.
			this.projects.GetOrDefault(hierarchy)?.RefreshIfContextCached();
		}
		this.InvalidateProjectList();
	}

	/// <summary>
	/// Raises Changed without invalidating the list; the other load-monitor events do that.
	/// </summary>
	private void OnProjectsLoaded()
	{
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	private void OnProjectsUnloaded()
	{
		this.Changed?.Invoke(this, EventArgs.Empty);
	}
}
