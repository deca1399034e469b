/*
 * Wraps a Visual C++ project configuration from the Visual Studio project engine behind the
 * plugin's configuration interfaces. The base wrapper covers names, platform directories, macro
 * evaluation, rule-based custom properties, design-time MSBuild builds and property-change
 * notification. One subclass exposes the NMake tool settings of a makefile configuration, and the
 * other exposes compiler, linker and debugger settings. Converting between the two sets the
 * underlying ConfigurationType and then builds a new wrapper of the matching subclass over the
 * same VCConfiguration. Design-time builds and property-change hooks reach non-public members of
 * the configuration through reflection.
 */
using EnvDTE80;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Interfaces.Plugins;
using Microsoft.VisualStudio.ProjectSystem.Build;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Windows.Threading;

/// <summary>
/// Base wrapper holding one VCConfiguration; it can only be created through a subclass because the
/// constructor is protected.
/// </summary>
class VCConfigurationWrapper : IVCConfiguration
{
    VCConfiguration m_Config;
    protected VCConfigurationWrapper(VCConfiguration config)
    {
        m_Config = config;
    }

    /// <summary>
    /// Detaches the configuration from its owning VCProject and then drops the reference, so the
    /// wrapper must not be used after this call.
    /// </summary>
    public void Remove()
    {
        (m_Config.project as VCProject).RemoveConfiguration(m_Config);
        m_Config = null;
    }

    public string Name
    {
        get { return m_Config.ConfigurationName; }
        // Null or empty names are stored as "" rather than passed through.
        set { m_Config.ConfigurationName = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public string NameIncludingPlatform
    {
        get { return m_Config.Name; }
        set { m_Config.Name = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public bool IsMakefileConfiguration
    {
        // typeUnknown is the marker written by ConvertToMakefileConfiguration, so this becomes
        // true right after that conversion.
        get { return m_Config.ConfigurationType == ConfigurationTypes.typeUnknown; }
    }

    public string OutputDirectoryName
    {
        get { return m_Config.OutputDirectory; }
        set { m_Config.OutputDirectory = value; }
    }

    /// <summary>
    /// Changes the configuration type before wrapping, so the new MakeConfiguration and this
    /// wrapper share the same underlying configuration; MakeConfiguration overrides this to return
    /// itself.
    /// </summary>
    public virtual IMakeConfiguration ConvertToMakefileConfiguration()
    {
        m_Config.ConfigurationType = ConfigurationTypes.typeUnknown;
        return new MakeConfiguration(m_Config);
    }

    public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
        m_Config.ConfigurationType = ConfigurationTypes.typeApplication;
        return new MSBuildConfiguration(m_Config);
    }
    
    public void DisableDefaultIncludeDirs()
    {
        // The platform is reached through a dynamic cast, and its include, reference and library
        // directory lists are all set to empty strings.
        VCPlatform platform = (VCPlatform)(dynamic)m_Config.Platform;
        platform.IncludeDirectories = "";
        platform.ReferenceDirectories = "";
        platform.LibraryDirectories = "";
    }

    public string PlatformName { get
        {
            VCPlatform platform = (VCPlatform)(dynamic)m_Config.Platform;
            return platform.Name;
        } }

    public string ExpandMacros(string superString)
    {
        return m_Config.Evaluate(superString);
    }

    /// <summary>
    /// Throws ArgumentException when the configuration has no rule with this name.
    /// </summary>
    IVCRulePropertyStorage GetRuleByName(string name)
    {
        var result = m_Config.Rules.Item(name) as IVCRulePropertyStorage;
        if (result == null)
            throw new ArgumentException("Invalid ruleset name: " + name);

        return result;
    }

    public string GetCustomPropertyValue(string rule, string name, bool asRaw)
    {
        var target = GetRuleByName(rule);
        // asRaw set to true returns the unevaluated value, and false returns the evaluated one.
        if (asRaw)
            return target.GetUnevaluatedPropertyValue(name);
        else
            return target.GetEvaluatedPropertyValue(name);
    }

    public void SetCustomPropertyValue(string rule, string name, string value)
    {
        var target = GetRuleByName(rule);
        target.SetPropertyValue(name, value);
    }

    public async Task<IBuildResult> BuildDesignTimeTargetsAsync(string[] targets, IBuildProject buildProject, CancellationToken cancel)
    {
        var properties = await buildProject.GetDesignTimeBuildPropertiesAsync(cancel);
        // Each build injects a fresh GUID under the DravidorSessionID global property on top of
        // the design-time properties.
        properties = properties.Add("DravidorSessionID", Guid.NewGuid().ToString());

        return await buildProject.BuildAsync(targets, cancel, skipIfNoTargetOutputs: true, globalPropertiesToInject: properties);
    }


    private class BuildResultWrapper : IMSBuildResultWrapper
    {
        IBuildResult m_Result;
        public BuildResultWrapper(IBuildResult result) { m_Result = result; }

        public IMSBuildTargetOutput GetTargetOutput(string target)
        {
            // Looks up the result for this exact target name in the MSBuild result's per-target
            // dictionary.
            return new TargetOutput(m_Result.MSBuildResult.ResultsByTarget[target]);
        }

        private class TargetItem : IMSBuildTargetItem
        {
            Microsoft.Build.Framework.ITaskItem m_item;
            public TargetItem(Microsoft.Build.Framework.ITaskItem item)
            { m_item = item; }

            public string RelativePath
            {
                get { return m_item.ItemSpec; }
            }

            public string GetMetadata(string name)
            {
                return m_item.GetMetadata(name);
            }
        }

        private class TargetOutput : IMSBuildTargetOutput
        {
            Microsoft.Build.Execution.TargetResult m_Result;
            public TargetOutput(Microsoft.Build.Execution.TargetResult result) { m_Result = result; }

            /// <summary>
            /// The projection is lazy, so each enumeration creates new TargetItem wrappers over the
            /// underlying task items.
            /// </summary>
            public IEnumerable<IMSBuildTargetItem> Items => m_Result.Items.Select(i => new TargetItem(i));
        }
    };

    /// <summary>
    /// Synchronous entry point that gets the non-public BuildProject property by reflection and
    /// blocks until the async design-time build completes.
    /// </summary>
    public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets)
    {
        var buildProject = m_Config.GetType().GetProperty("BuildProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m_Config, new object[0]) as IBuildProject;
        var cancelSource = new CancellationTokenSource();
        var task = BuildDesignTimeTargetsAsync(targets, buildProject, cancelSource.Token);
        // Polls every 100 ms; the loop ends only when Wait reports completion, and a faulted build
        // surfaces as an exception from Wait.
        while (!task.Wait(100, cancelSource.Token))
        {
            // This API is used during VSIX package loading, so we should not make Wait() wait on task completion in a deferred fashion - deadlocks since the main thread is involved
            if (System.Windows.Application.Current?.Dispatcher?.Thread == Thread.CurrentThread)
                System.Windows.Forms.Application.DoEvents();
        }

        if (!task.IsCompleted)
            throw new OperationCanceledException();

        return new BuildResultWrapper(task.Result);
    }

    /// <summary>
    /// Subscribes a plain EventHandler to project property changes and returns whether the
    /// subscription succeeded.
    /// </summary>
    public bool TryRegisterPropertyChangeHandler(EventHandler newHandler)
    {
        // Adapts the synchronous handler to the AsyncEventHandler signature, passing the
        // property-change arguments through as EventArgs.
        async Task eventWrapper(object sender, Microsoft.VisualStudio.ProjectSystem.Properties.ProjectPropertyChangedEventArgs e)
        {
            newHandler(sender, e);
        }

        // Any failure, whether reflection, the cast or the subscription, is turned into a false
        // result instead of an exception.
        try
        {
            var propertiesProvider = (Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesProvider)m_Config.GetType().GetProperty("ProjectPropertiesProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m_Config, new object[0]);
            propertiesProvider.ProjectPropertyChanged += new Microsoft.VisualStudio.Threading.AsyncEventHandler<Microsoft.VisualStudio.ProjectSystem.Properties.ProjectPropertyChangedEventArgs>(eventWrapper);
            return true;
        }
        catch
        {   // Too old VS probably - ProjectPropertyChanged is not available
            return false;
        }
    }
}

/// <summary>
/// Makefile view of a configuration, reading and writing the command lines and IntelliSense
/// settings of its NMake tool.
/// </summary>
class MakeConfiguration : VCConfigurationWrapper, IMakeConfiguration, IVCConfiguration
{
    VCNMakeTool m_Tool;

    public MakeConfiguration(VCConfiguration config) : base(config)
    {
        // The NMake tool is fetched by name from the configuration's Tools collection through
        // dynamic casts.
        m_Tool = 
                     (VCNMakeTool)(dynamic)((IVCCollection)(dynamic)config.Tools).Item("VCNMakeTool")
                     ;
    }
    /// <summary>
    /// Copies build, rebuild and clean commands, output, include paths and defines from another
    /// makefile configuration; a null copyFrom leaves the tool's values unchanged.
    /// </summary>
    public MakeConfiguration(VCConfiguration config, IMakeConfiguration copyFrom) : this(config)
    {
        if (copyFrom != null)
        {
            this.BuildCommand = copyFrom.BuildCommand;
            this.RebuildCommandLine = copyFrom.RebuildCommandLine;
            this.CleanCommand = copyFrom.CleanCommand;
            this.MainExecutable = copyFrom.MainExecutable;
            this.IncludePaths = copyFrom.IncludePaths;
            this.PreprocessorDefinitions = copyFrom.PreprocessorDefinitions;
        }
    }
    
    public override IMakeConfiguration ConvertToMakefileConfiguration()
    {
        return this;
    }

    public string BuildCommand
    {
        get { 
            return m_Tool.BuildCommandLine;
        }
        set
        {
            // Only this setter checks for a missing NMake tool and reports it with an explicit
            // message.
            if (m_Tool == null)
                throw new System.NullReferenceException("NMake tool not available for current configuration");

            m_Tool.BuildCommandLine = String.IsNullOrEmpty(value) ? "" : value;
        }
    }

    public string CleanCommand
    {
        get { return m_Tool.CleanCommandLine; }
        set
        {
            m_Tool.CleanCommandLine = String.IsNullOrEmpty(value) ? "" : value;
        }
    }

    public string MainExecutable
    {
        get { return m_Tool.Output; }
        set { m_Tool.Output = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public string RebuildCommandLine
    {
        get { return m_Tool.ReBuildCommandLine; }
        set { m_Tool.ReBuildCommandLine = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public string IncludePaths
    {
        // Returns "" instead of failing when the configuration has no NMake tool.
        get { return m_Tool != null ? m_Tool.IncludeSearchPath : ""; }
        set { m_Tool.IncludeSearchPath = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public string ForcedIncludes
    {
        get { return m_Tool.ForcedIncludes; }
        set { m_Tool.ForcedIncludes = String.IsNullOrEmpty(value) ? "" : value; }
    }

    public string PreprocessorDefinitions
    {
        get { return m_Tool.PreprocessorDefinitions; }
        set { m_Tool.PreprocessorDefinitions = String.IsNullOrEmpty(value) ? "" : value; }
    }
}

/// <summary>
/// MSBuild view of a configuration, caching the compiler tool, linker tool and debug settings once
/// at construction.
/// </summary>
class MSBuildConfiguration : VCConfigurationWrapper, IMSBuildConfiguration, IVCConfiguration
{
    VCCLCompilerTool m_CLCompilerTool;
    VCLinkerTool m_Linker;
    VCDebugSettings m_DebugSettings;

    public MSBuildConfiguration(VCConfiguration config) : base(config)
    {
        m_CLCompilerTool = (VCCLCompilerTool)(dynamic)((IVCCollection)(dynamic)config.Tools).Item("VCCLCompilerTool");
        m_Linker = (VCLinkerTool)(dynamic)((IVCCollection)(dynamic)config.Tools).Item("VCLinkerTool");
        m_DebugSettings = (VCDebugSettings)(dynamic)config.DebugSettings;
    }
    
    public override IMSBuildConfiguration ConvertToMSBuildConfiguration()
    {
        return this;
    }

    /// <summary>
    /// Unlike the makefile setters, these setters pass values through unchanged, including null.
    /// </summary>
    public string IncludeDirectories
    {
        get { return m_CLCompilerTool.AdditionalIncludeDirectories; }
        set { m_CLCompilerTool.AdditionalIncludeDirectories = value; }
    }

    public string PreprocessorMacros
    {
        get { return m_CLCompilerTool.PreprocessorDefinitions; }
        set { m_CLCompilerTool.PreprocessorDefinitions = value; }
    }

    public string AdditionalDependencies
    {
        get { return m_Linker.AdditionalDependencies; }
        set { m_Linker.AdditionalDependencies = value; }
    }

    public string AdditionalLibraryDirectories
    {
        get { return m_Linker.AdditionalLibraryDirectories; }
        set { m_Linker.AdditionalLibraryDirectories = value; }
    }

    /// <summary>
    /// The linker always generates debug information. Debug builds use edit-and-continue format
    /// with optimization off, and release builds use the normal debug format with full
    /// optimization.
    /// </summary>
    public void SetBasicSettings(bool isDebug)
    {
        m_Linker.GenerateDebugInformation = true;
        m_CLCompilerTool.DebugInformationFormat = isDebug ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
        m_CLCompilerTool.Optimization = isDebug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
    }
    
    public string DebugDirectory
    {
	    get { return m_DebugSettings.WorkingDirectory; }
        set { m_DebugSettings.WorkingDirectory = value; }
    }
}
