using Dravidor.Core.Tools;
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.IO;
using System.Linq;
using VisualGDB;

/// <summary>
/// The members of the package host that the debugger integration and the project-system launcher call.
/// </summary>
internal partial class IdePackageHost
{
	/// <summary>The host of the loaded package, for the callers that the IDE creates on their own (the launcher).</summary>
	internal static IdePackageHost Instance;

	internal readonly PackageSettings Settings = new PackageSettings();

	internal readonly ValueWindowFactory ValueWindowFactory = new ValueWindowFactory();

	internal readonly MemoryPaneHost MemoryPane = new MemoryPaneHost();

	private ToolWindowControl<TaskListModel, TaskListToolWindow, ToolWindowActivationReason> taskWindow;

	internal ToolWindowControl<TaskListModel, TaskListToolWindow, ToolWindowActivationReason> TaskWindowFactory => taskWindow ?? (taskWindow = new ToolWindowControl<TaskListModel, TaskListToolWindow, ToolWindowActivationReason>(Services, m_Package));

	/// <summary>
	/// The launch options of a project for the GDB engine, with the engine and port supplier that take them.
	/// </summary>
	internal static string GetDebugEngineOptions(string projectPath, string platform, out Guid engineGuid, out Guid portSupplierGuid)
	{
		engineGuid = VisualGDB.GDBDebugEngine.EngineId;
		portSupplierGuid = GDBPortSupplier.PortSupplierId;
		var host = Instance ?? throw new InvalidOperationException("The package is not loaded");
		var project = new DebuggerIntegration.ProjectEnumerator(host.Dte).Projects.FirstOrDefault(p => NameHelper.FileNamesMatch(p.FullName, projectPath));
		return BSPEngine.XmlTools.SaveObjectToString(LaunchOptionsFactory.Create(host, project, null), Array.Empty<Type>());
	}

	internal IVCProject CreateVCProject(Project project, bool throwIfNotSupported)
	{
		var result = VcxprojProjectWizard.WrapProject(Dte.Solution, project);
		if (result == null && throwIfNotSupported)
			throw new Exception(project.Name + " is not a C/C++ project");
		return result;
	}

	internal ActiveProjectInfo GetActiveProjectInfo() => new ActiveProjectInfo(Project);

	/// <summary>The language service re-reads the projects' configurations after their dependencies changed.</summary>
	internal void ProjectDependenciesChanged() => m_Package.GetCppLanguageServiceInstance()?.InvalidateProjectConfiguration(null);

	internal class ActiveProjectInfo
	{
		readonly Project m_Project;

		public ActiveProjectInfo(Project project)
		{
			m_Project = project;
		}

		/// <summary>The folder of the startup project's file, or null without a startup project.</summary>
		public string GetRootDirectory() => m_Project == null ? null : Path.GetDirectoryName(m_Project.FullName);
	}

	/// <summary>A C/C++ project of the solution, as the back end edits it.</summary>
	internal class VCProjectWrapper : VcxprojProject
	{
		public VCProjectWrapper(IdePackageHost host, Project project)
			: base(host.Dte.Solution, (VCProject)project.Object, project.FullName)
		{
		}
	}

	/// <summary>The window of the tasks that the debug back end runs.</summary>
	[System.Runtime.InteropServices.Guid("5b0e7a52-0d3c-4f43-9a4e-2f6c1d7e8a31")]
	internal class TaskListToolWindow : ToolWindowFrame<TaskListModel>
	{
		public TaskListToolWindow()
		{
			Caption = "VisualGDB Tasks";
		}
	}

	internal static class GDBProjectProperties
	{
		/// <summary>Opens the VisualGDB properties of the project's settings at the given page.</summary>
		public static void ExecuteForProject(IdePackageHost host, Project project, Type pageType)
		{
			if (project == null || !ProjectConfigHelper.TryLoadSettings(host.Dte, project, out var settings))
				throw new Exception("No VisualGDB settings found for " + project?.Name);
			PopupServices.p2.i1().j3(settings.SavedFileName, true, pageType);
		}
	}
}
