// Stands in for the debugger back end's solution and project helpers (VisualGDB): configuration keys, the projects
// and configurations of the IDE's solution, and the loading of a project's debug settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;

namespace VisualGDB
{
	/// <summary>A configuration and platform pair, e.g. Debug|x64.</summary>
	public partial struct ConfigurationKey
	{
		public string Configuration;
		public string Platform;

		public ConfigurationKey(string configuration, string platform)
		{
			Configuration = configuration;
			Platform = platform;
		}

		public override string ToString() => Configuration + "|" + Platform;
	}

	public partial interface IProjectAdapter
	{
	}

	/// <summary>The automation object of a project that the back end handles.</summary>
	public partial interface IVCProjectObject
	{
		IProjectAdapter ProjectAdapter { get; }
	}

	public partial interface ISolutionConfiguration
	{
		ConfigurationKey Key { get; }
		void Delete();
		void Activate2();
	}

	/// <summary>The IDE's solution as the back end drives it.</summary>
	public partial interface ISolutionHost
	{
		IEnumerable<IVCProject> EnumerateProjects(bool skipProjectsExcludedFromBuild = false);
		string SolutionDirectory { get; }
		string SolutionFilePath { get; }
		ConfigurationKey[] ConfigurationList { get; }
		ISolutionConfiguration FindConfiguration(ConfigurationKey key);
		void ApplyConfigurationTo(ConfigurationKey entry, IVCProject firstProject, bool firstOnly, out bool allApplied);
		void ActivateConfiguration(string platformName, IEnumerable<string> outputGroups, bool activateConfiguration);
		IProjectAdapter AddProjectFromFile(string projectPath);
		void BuildSolution(Action onFinish);
		bool ApplyFileFilters(string[] ClCppFiles, string[] ClNonCppFiles, string[] ResourceFiles, string[] ProjectReferences);
	}

	public partial interface ISolutionConfigurationsModel
	{
	}

	/// <summary>Plain stand-in for the GUI library's editor of the solution's configurations (a property page).</summary>
	public partial class SolutionConfigurationsEditor : ISolutionConfigurationsModel
	{
		public SolutionConfigurationsEditor(object host, bool readOnly)
		{
		}

		public static readonly Dictionary<string, string[]> OutputGroups = new Dictionary<string, string[]>();

		public void SetOutputGroups(string platformName, IEnumerable<string> outputGroups) => OutputGroups[platformName] = outputGroups?.ToArray();
	}

	public static partial class VCProjectHelpers
	{
		static IEnumerable<Project> AllProjects(IEnumerable<Project> projects)
		{
			foreach (var project in projects)
			{
				yield return project;
				if (project.ProjectItems != null)
					foreach (ProjectItem item in project.ProjectItems)
						if (item.SubProject != null)
							foreach (var nested in AllProjects(new[] { item.SubProject }))
								yield return nested;
			}
		}

		/// <summary>The project of the solution with that unique name, or null.</summary>
		public static Project FindProjectByUniqueName(DTE dte, string uniqueName) => AllProjects(dte.Solution.Projects.OfType<Project>()).FirstOrDefault(p => p.UniqueName == uniqueName);

		/// <summary>As FindProjectByUniqueName, among the projects selected in the IDE first.</summary>
		public static Project GetActiveProjectByUniqueName(DTE dte, string uniqueName) =>
			(dte.ActiveSolutionProjects as Array)?.OfType<Project>().FirstOrDefault(p => p.UniqueName == uniqueName) ?? FindProjectByUniqueName(dte, uniqueName);
	}

	/// <summary>Helpers of the back end over the IDE's automation model.</summary>
	public static partial class DteHelpers
	{
		/// <summary>Closes the open documents that the filter does not keep.</summary>
		public static void ApplyDocumentFilter(DTE dte, Predicate<string> keep)
		{
			foreach (var document in dte.Documents.OfType<Document>().ToArray())
				if (!keep(document.FullName))
					document.Close(vsSaveChanges.vsSaveChangesPrompt);
		}

		/// <summary>Makes the active solution configuration build the configuration and platform given (the first project's only, with firstOnly).</summary>
		public static void ApplyActiveSolutionContext(Solution solution, IVCProject firstProject, string configuration, string platform, bool firstOnly, out bool allApplied)
		{
			allApplied = true;
			foreach (SolutionContext context in solution.SolutionBuild.ActiveConfiguration.SolutionContexts)
			{
				context.ConfigurationName = configuration + "|" + platform;
				allApplied &= context.PlatformName == platform;
				if (firstOnly)
					break;
			}
		}

		/// <summary>Plain stand-in: the C/C++ project engine that would apply the file filters to the projects is not here.</summary>
		public static bool Compile(DTE dte, string[] clCppFiles, string[] clNonCppFiles, string[] resourceFiles, string[] projectReferences, bool rebuild, object log) => false;
	}
}

public static partial class ProjectConfigHelper
{
	/// <summary>Loads the debug settings (.vgdbsettings beside the project) of the project's active configuration.</summary>
	public static bool TryLoadSettings(DTE dte, Project project, out VisualGDB.VisualGDBProjectSettings2 settings)
	{
		settings = null;
		var info = VisualGDB.Backend.Subsystems.ProjectSettingsFileLocator.d(VisualGDB.Backend.Subsystems.ProjectFileResolver.q(project, false, null));
		if (!info.SettingsFileExists)
			return false;
		settings = VisualGDB.Backend.Subsystems.ProjectSettingsLoader.e(info);
		return settings != null;
	}
}
