/*
 * Adapts an IDE VCProject to the back end's IVCProject. Every property reads the live project
 * model again and builds new wrapper objects on each call, so nothing is cached and wrappers from
 * two calls are never the same objects. Configurations of unknown type are treated as makefile
 * ones and all others as MSBuild ones, and files are matched by full path without regard to case.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// A C/C++ project of the IDE's project model, as the back end sees it: its configurations are
/// wrapped as NMake (makefile) or MSBuild configurations by their type, its files by name.
/// </summary>
class VcxprojProject : IVCProject
{
    readonly EnvDTE.Solution solution;
    readonly VCProject project;

    public VcxprojProject(EnvDTE.Solution solution, VCProject project, string fullPath)
    {
        this.solution = solution;
        this.project = project;
        FullPath = fullPath;
    }

    public string Name => project.Name;

    public string FullPath { get; }

    /// <summary>
    /// For example, a configuration whose type is typeUnknown becomes a MakeConfiguration, while an
    /// application or library configuration becomes an MSBuildConfiguration.
    /// </summary>
    public IEnumerable<IVCConfiguration> Configurations => ((IVCCollection)project.Configurations).OfType<VCConfiguration>()
        .Select(c => c.ConfigurationType == ConfigurationTypes.typeUnknown ? (IVCConfiguration)new MakeConfiguration(c) : new MSBuildConfiguration(c)).ToList();

    public IEnumerable<IProjectFile> AllFileObjects => ((IVCCollection)project.Files).OfType<VCFile>().Select(f => (IProjectFile)new ProjectFile(f)).ToList();

    /// <summary>
    /// Scans every file of the project on each call; the first case-insensitive match wins, and no
    /// match gives null.
    /// </summary>
    public IProjectFile TryGetFileByName(string fullPath) => AllFileObjects.FirstOrDefault(f => string.Equals(f.FullPath, fullPath, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// References whose target is not an EnvDTE.Project, or whose path is null, are left out of the
    /// array.
    /// </summary>
    public string[] ReferencedProjectFullPaths => ((IVCCollection)project.VCReferences).OfType<VCProjectReference>()
        .Select(r => (r.ReferencedProject as EnvDTE.Project)?.FullName).Where(p => p != null).ToArray();

    class ProjectFile : IProjectFile
    {
        readonly VCFile file;

        public ProjectFile(VCFile file)
        {
            this.file = file;
        }

        public string FullPath => file.FullPath;

        /// <summary>
        /// Exclusion holds only when a file configuration with exactly this name (compared with ==,
        /// so case matters) has ExcludedFromBuild set; an unknown name gives false.
        /// </summary>
        public bool IsExcludedFromBuild(string configurationName) => ((IVCCollection)file.FileConfigurations).OfType<VCFileConfiguration>()
            .Any(c => c.Name == configurationName && c.ExcludedFromBuild);
    }
}
