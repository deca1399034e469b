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
	public static readonly Guid TerminalProjectTypeGuid = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

	private IdePackageHost packageHost;

	private readonly IVsSolution solution;

	private ProjectItem2 activeProject;

	private ProjectItem2 startupProject;

	private Dictionary<IVsHierarchy, ProjectContext> projects = new Dictionary<IVsHierarchy, ProjectContext>();

	private bool projectListStale = true;

	public event EventHandler Changed;

	public EditorEventHandler(IdePackageHost a)
	{
		this.packageHost = a;
		this.solution = a.m_Package.GetService<SVsSolution, IVsSolution>() ?? throw new Exception("Missing SVsSolution");
		a.m_Package.ProjectLoadMonitor.b += this.OnProjectLoadEvent;
		a.m_Package.ProjectLoadMonitor.i += this.OnProjectAdded;
		a.m_Package.ProjectLoadMonitor.e_2 += this.OnHierarchyAdded;
		a.m_Package.ProjectLoadMonitor.i_2 += this.OnHierarchyRemoved;
		a.m_Package.ProjectLoadMonitor.c_2 += this.OnProjectsLoaded;
		a.m_Package.ProjectLoadMonitor.b_2 += this.OnProjectsUnloaded;
		a.OnHierarchyChanged += this.OnHierarchyClosed;
	}

	public void OnHierarchyClosed(IVsHierarchy a)
	{
		if (a != null)
		{
			this.projects.GetOrDefault(a)?.ReloadSettings();
		}
	}

	public void ReloadProjectSettings(Project a)
	{
		foreach (KeyValuePair<IVsHierarchy, ProjectContext> pair in this.projects)
		{
			if (pair.Value?.Project == a)
			{
				pair.Value.ReloadSettings();
			}
		}
	}

	/// <summary>
	/// A ProjectHierarchy counts as a terminal project without checking its type GUID; any other
	/// hierarchy must report TerminalProjectTypeGuid on its root item.
	/// </summary>
	private static bool IsTerminalProject(IVsHierarchy a)
	{
		if (a is ProjectHierarchy)
		{
			return true;
		}
		a.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out Guid typeGuid);
		return typeGuid == TerminalProjectTypeGuid;
	}

	public ProjectItem2[] GetProjects()
	{
		return this.GetProjectContexts();
	}

	private ProjectContext[] GetProjectContexts()
	{
		// While the list is fresh the cached contexts are returned as they are; null entries stand
		// for hierarchies that are not terminal projects.
		if (!this.projectListStale)
		{
			return DataExtensions.WhereNotNullArray(this.projects.Values);
		}
		Guid projectType = default(Guid);
		// Starts as every known hierarchy; each one the solution still enumerates is struck off,
		// and whatever is left gets disposed and dropped below.
		HashSet<IVsHierarchy> removedHierarchies = new HashSet<IVsHierarchy>(this.projects.Keys);
		if (ErrorHandler.Succeeded(this.solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_ALLINSOLUTION, ref projectType, out IEnumHierarchies enumerator)) && enumerator != null)
		{
			IVsHierarchy[] buffer = new IVsHierarchy[1];
			// Fetches one hierarchy per call and stops at the first failure, short fetch or null
			// entry.
			while (ErrorHandler.Succeeded(enumerator.Next(1u, buffer, out uint fetched)) && fetched == 1u && buffer[0] != null)
			{
				if (this.projects.ContainsKey(buffer[0]))
				{
					removedHierarchies.Remove(buffer[0]);
				}
				else
				{
					// Non-terminal hierarchies are stored as null so they are not probed again on
					// the next refresh.
					this.projects[buffer[0]] = this.CreateContext(buffer[0]);
				}
			}
		}
		foreach (IVsHierarchy hierarchy in removedHierarchies)
		{
			this.projects.GetOrDefault(hierarchy)?.Dispose();
			this.projects.Remove(hierarchy);
		}
		// Cleared only after the whole enumeration, so any load event raised later marks the list
		// stale again.
		this.projectListStale = false;
		return DataExtensions.WhereNotNullArray(this.projects.Values);
	}

	private ProjectContext CreateContext(IVsHierarchy a)
	{
		if (IsTerminalProject(a))
		{
			return new ProjectContext(this, a);
		}
		return null;
	}

	public ISmartTerminalProject[] GetTerminalProjects()
	{
		return this.GetProjectContexts();
	}

	public ProjectItem2 GetActiveProject()
	{
		// The cached context is reused while the hierarchy is unchanged; otherwise it is looked up
		// or created without a full rescan.
		IVsHierarchy hierarchy = this.packageHost.m_Package.CommandManager.CurrentStartupProject.Hierarchy;
		if (hierarchy == this.activeProject?.hierarchy)
		{
			return this.activeProject;
		}
		if (hierarchy == null)
		{
			this.activeProject = null;
		}
		else
		{
			this.activeProject = this.projects.GetOrInsert(hierarchy, this.CreateContext);
		}
		return this.activeProject;
	}

	public ProjectItem2 GetStartupProject()
	{
		IVsHierarchy hierarchy = this.packageHost.m_Package.CommandManager.SelectedHierarchy;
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
			this.startupProject = this.projects.GetOrInsert(hierarchy, this.CreateContext);
		}
		return this.startupProject;
	}

	private void InvalidateProjectList()
	{
		this.projectListStale = true;
	}

	public ProjectItem2[] GetProjectsInScope(VisualGDBSettings.CommonSettings.ProjectScopeFilter a)
	{
		ProjectItem2[] result;
		switch (a)
		{
		// SingleStartupProject maps to the active-project lookup and OnlySelectedProject to the
		// startup-project lookup; ProjectItem2.IsInScope compares against the same two sources.
		case VisualGDBSettings.CommonSettings.ProjectScopeFilter.SingleStartupProject:
			result = new ProjectItem2[] { this.GetActiveProject() };
			break;
		case VisualGDBSettings.CommonSettings.ProjectScopeFilter.OnlySelectedProject:
			result = new ProjectItem2[] { this.GetStartupProject() };
			break;
		default:
			result = this.GetProjects();
			break;
		}
		// Removes the null that a missing or non-terminal project leaves in the one-element
		// arrays.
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
		this.packageHost.OnHierarchyChanged -= this.OnHierarchyClosed;
		foreach (ProjectContext context in this.projects.Values)
			context?.Dispose();
		this.projects.Clear();
	}

	private void OnProjectLoadEvent(ProjectLoadEvent a)
	{
		this.InvalidateProjectList();
	}

	private void OnProjectAdded(Project a)
	{
		this.InvalidateProjectList();
	}

	private void OnHierarchyAdded(IVsHierarchy a, bool b)
	{
		this.InvalidateProjectList();
	}

	/// <summary>
	/// Cached terminal state is saved before the entry is dropped on the next rescan.
	/// </summary>
	private void OnHierarchyRemoved(IVsHierarchy a, bool b)
	{
		if (a != null)
		{
			this.projects.GetOrDefault(a)?.RefreshIfContextCached();
		}
		this.InvalidateProjectList();
	}

	/// <summary>
	/// Load and unload only raise Changed; invalidation happens through the other handlers.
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
