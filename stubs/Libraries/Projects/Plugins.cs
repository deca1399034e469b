// Stand-in for the back end's plug-in contracts of projects (VisualGDB.Interfaces.Plugins, VisualGDB), which no registry serves.
using System;
using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Interfaces.Plugins
{
    /// <summary>A batch of edits of a project's file list; Dispose commits it.</summary>
    public partial interface IProjectEditContext : IDisposable
    {
        string FullProjectPath { get; }
        IProjectFolderEditContext RootFolder { get; }
        SourceAndHeaderFolders CategorizedFolders { get; }
        void AddFile(string path);
        bool ContainsFileWithName(string name);
        void ReplaceFile(string oldPath, string newPath);
        void SetPackageInformation(ProjectPackageInformation information);
        void RequestOfflineUpdate();
    }

    public partial interface IProjectFolderEditContext
    {
        void AddFile(string path, string itemType = null, bool excludeFromBuild = false);
        void AddFileByFullPath(string fullPath, AdvancedFileConfiguration configuration = null);
        IProjectFolderEditContext AddFolder(string name, string filter = null);
        void RemoveFileByName(string name);
        void RemoveSubfolderByName(string name);
        void ReplaceContents(FlexibleFileReference[] files);
    }

    public partial class SourceAndHeaderFolders
    {
        public readonly IProjectFolderEditContext Sources;
        public readonly IProjectFolderEditContext Headers;

        public SourceAndHeaderFolders(IProjectFolderEditContext sources, IProjectFolderEditContext headers)
        {
            Sources = sources;
            Headers = headers;
        }
    }

    public partial class FlexibleFileReference
    {
        public string ExpandedFullPath;
        /// <summary>The path with its macros, when it has any.</summary>
        public string UnexpandedFormIfRelevant;
        public AdvancedFileConfiguration AdditionalConfiguration;
    }

    public partial class AdvancedFileConfiguration
    {
        public ConditionalSetting[] Settings;
    }

    public partial class ConditionalSetting
    {
        /// <summary>Null: every configuration.</summary>
        public string ConfigurationName;
        public string SettingName;
        public string SettingValue;
    }

    public partial struct ProjectPackageInformation
    {
        public string ToolchainID;
        public string ToolchainVersion;
        public string BSP_ID;
        public string BSP_VERSION;
        public string RelativeBSPPath;
    }

    /// <summary>A configuration of a C/C++ project.</summary>
    public partial interface IVCConfiguration
    {
        string Name { get; set; }
        string NameIncludingPlatform { get; set; }
        string PlatformName { get; }
        bool IsMakefileConfiguration { get; }
        string OutputDirectoryName { get; set; }
        void Remove();
        IMakeConfiguration ConvertToMakefileConfiguration();
        IMSBuildConfiguration ConvertToMSBuildConfiguration();
        void DisableDefaultIncludeDirs();
        string ExpandMacros(string superString);
        string GetCustomPropertyValue(string rule, string name, bool asRaw);
        void SetCustomPropertyValue(string rule, string name, string value);
        IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);
        bool TryRegisterPropertyChangeHandler(EventHandler newHandler);
    }

    public partial interface IMakeConfiguration : IVCConfiguration
    {
        string BuildCommand { get; set; }
        string CleanCommand { get; set; }
        string RebuildCommandLine { get; set; }
        string MainExecutable { get; set; }
        string IncludePaths { get; set; }
        string ForcedIncludes { get; set; }
        string PreprocessorDefinitions { get; set; }
    }

    public partial interface IMSBuildConfiguration : IVCConfiguration
    {
        string IncludeDirectories { get; set; }
        string PreprocessorMacros { get; set; }
        string AdditionalDependencies { get; set; }
        string AdditionalLibraryDirectories { get; set; }
        string DebugDirectory { get; set; }
        void SetBasicSettings(bool isDebug);
    }

    public partial interface IMSBuildResultWrapper
    {
        IMSBuildTargetOutput GetTargetOutput(string target);
    }

    public partial interface IMSBuildTargetOutput
    {
        IEnumerable<IMSBuildTargetItem> Items { get; }
    }

    public partial interface IMSBuildTargetItem
    {
        string RelativePath { get; }
        string GetMetadata(string name);
    }

    /// <summary>A file of a C/C++ project.</summary>
    public partial interface IProjectFile
    {
        string FullPath { get; }
        bool IsExcludedFromBuild(string configurationName);
    }

    /// <summary>Makes new projects of one kind and wraps existing ones.</summary>
    public partial interface genericVCProject
    {
        string Extension { get; }
        IVCProject CreateProject(EnvDTE.Solution solution, string vcProjectRootDirectory, string projectName, string ideDirectory, bool shouldAddToWSStore, VisualGDBJsonProjectImportReport importReport);
        IVCProject ResolveProject(EnvDTE.Solution solution, EnvDTE.Project project);
    }
}

namespace VisualGDB
{
    /// <summary>A C/C++ project of the solution.</summary>
    public partial interface IVCProject
    {
        string Name { get; }
        string FullPath { get; }
        IEnumerable<IVCConfiguration> Configurations { get; }
        IEnumerable<IProjectFile> AllFileObjects { get; }
        IProjectFile TryGetFileByName(string fullPath);
        string[] ReferencedProjectFullPaths { get; }
    }

    /// <summary>What an import of a project description found; a project made for an import keeps its template's settings.</summary>
    public partial class VisualGDBJsonProjectImportReport
    {
    }
}
