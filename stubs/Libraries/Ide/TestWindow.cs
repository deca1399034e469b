// Stand-in for the IDE's test window extensibility contracts (Microsoft.VisualStudio.TestWindow.Extensibility), which no registry serves.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    /// <summary>Found by the test window through MEF; lists the containers whose tests it shows.</summary>
    public partial interface ITestContainerDiscoverer
    {
        Uri ExecutorUri { get; }

        IEnumerable<ITestContainer> TestContainers { get; }

        /// <summary>Raised to make the test window read <see cref="TestContainers"/> again.</summary>
        event EventHandler TestContainersUpdated;
    }

    /// <summary>One file whose tests the test platform discovers; a changed container (CompareTo != 0) is discovered again.</summary>
    public partial interface ITestContainer : IComparable<ITestContainer>
    {
        ITestContainerDiscoverer Discoverer { get; }

        string Source { get; }

        IEnumerable<Guid> DebugEngines { get; }

        FrameworkVersion TargetFramework { get; }

        Architecture TargetPlatform { get; }

        bool IsAppContainerTestContainer { get; }

        IDeploymentData DeployAppContainer();

        ITestContainer Snapshot();
    }
}

namespace Microsoft.VisualStudio.TestWindow.Extensibility.Model
{
    public partial interface IDeploymentData
    {
    }
}
