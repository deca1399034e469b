// Stand-in for the IDE's project system (Microsoft.VisualStudio.ProjectSystem, not served by any registry): design-time builds and property changes.
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.ProjectSystem.Build
{
    /// <summary>Builds targets of a loaded project.</summary>
    public partial interface IBuildProject
    {
        /// <summary>The global properties of the project's design-time builds.</summary>
        Task<IImmutableDictionary<string, string>> GetDesignTimeBuildPropertiesAsync(CancellationToken cancellationToken = default(CancellationToken));

        Task<IBuildResult> BuildAsync(string[] targets, CancellationToken cancellationToken, bool skipIfNoTargetOutputs = false, IImmutableDictionary<string, string> globalPropertiesToInject = null);
    }

    public partial interface IBuildResult
    {
        Microsoft.Build.Execution.BuildResult MSBuildResult { get; }
    }
}

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    public partial class ProjectPropertyChangedEventArgs : EventArgs
    {
    }

    public partial interface IProjectPropertiesProvider
    {
        event Microsoft.VisualStudio.Threading.AsyncEventHandler<ProjectPropertyChangedEventArgs> ProjectPropertyChanged;
    }
}
