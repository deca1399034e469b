/*
 * Exposes VisualGDB projects to the Visual Studio test window as test containers. Reading
 * TestContainers walks every project and loads its settings. It writes an XML .vgdbtestcontainer
 * file for the project's test sets and for each unit test target, and returns a
 * VisualGdbTestContainer for each written path. A finished build or a project change raises
 * TestContainersUpdated. CompareTo on the returned containers reports whether a container's
 * timestamp or test-set file times differ.
 */
using EnvDTE;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Dravidor.Core.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Provides tests discovery for VisualGDB
/// </summary>
[Export(typeof(ITestContainerDiscoverer))]
public class VisualGdbTestContainerDiscoverer : ITestContainerDiscoverer
{
    /// <summary>
    /// Describes one written container file; its state is set only in the constructor, so Snapshot
    /// returns the same instance.
    /// </summary>
    private class VisualGdbTestContainer : ITestContainer
    {
        private readonly ITestContainerDiscoverer discoverer;
        private readonly DateTime timestamp;

        /// <summary>
        /// A failure to read the time gives DateTime.MinValue instead of an exception from the
        /// constructor.
        /// </summary>
        private static DateTime GetTimestamp(string path)
        {
            try
            {
                return File.GetLastWriteTime(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private DateTime[] testSetTimestamps;
        private readonly string source;
        private readonly IEnumerable<Guid> debugEngines = new Guid[1] { VisualGDB.GDBDebugEngine.EngineId };
        public IEnumerable<Guid> DebugEngines => debugEngines;
        public ITestContainerDiscoverer Discoverer => discoverer;

        public bool IsAppContainerTestContainer => false;

        public string Source => source;

        public Microsoft.VisualStudio.TestPlatform.ObjectModel.FrameworkVersion TargetFramework => Microsoft.VisualStudio.TestPlatform.ObjectModel.FrameworkVersion.None;

        public Microsoft.VisualStudio.TestPlatform.ObjectModel.Architecture TargetPlatform => Microsoft.VisualStudio.TestPlatform.ObjectModel.Architecture.Default;

        public VisualGdbTestContainer(ITestContainerDiscoverer discoverer, DateTime timestamp, string source, string[] testSetFiles)
        {
            this.discoverer = discoverer;
            this.timestamp = timestamp;
            this.source = source;
            // Only files that exist when the container is built are timed, in the order given; a
            // file added or removed later changes the array and so the comparison result.
            this.testSetTimestamps = testSetFiles.EnsureNotNull().Where((string a) => File.Exists(a)).Select(GetTimestamp).ToArray();
        }

        /// <summary>
        /// Orders by Source first; after that it only tells equal from different. A container of
        /// another type with the same source gives -1, a different timestamp gives its order, and
        /// differing test-set times give 1.
        /// </summary>
        public int CompareTo(ITestContainer other)
        {
            int sourceOrder = Source.CompareTo(other.Source);
            if (sourceOrder != 0)
            {
                return sourceOrder;
            }
            if (!(other is VisualGdbTestContainer testContainer))
            {
                return -1;
            }
            int timestampOrder = timestamp.CompareTo(testContainer.timestamp);
            if (timestampOrder != 0)
            {
                return timestampOrder;
            }
            bool testSetsDiffer;
            if (testContainer.testSetTimestamps == null || testSetTimestamps == null)
            {
                // When either array is null, they count as equal only if both are null.
                testSetsDiffer = testContainer.testSetTimestamps != testSetTimestamps;
            }
            else
            {
                testSetsDiffer = !testSetTimestamps.SequenceEqual(testContainer.testSetTimestamps);
            }
            return testSetsDiffer ? 1 : 0;
        }

        public Microsoft.VisualStudio.TestWindow.Extensibility.Model.IDeploymentData DeployAppContainer()
        {
            return null;
        }

        public ITestContainer Snapshot()
        {
            return this;
        }
    }

    private readonly DTE dte;
    private BuildEvents buildEvents;
    private EventHandler testContainersUpdated;

    [ImportingConstructor]
    public VisualGdbTestContainerDiscoverer([Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider)
    {
        dte = serviceProvider.GetService(typeof(DTE)) as DTE;
        // The BuildEvents object is kept in a field because DTE event sources stop raising events
        // once their object is garbage collected.
        this.buildEvents = this.dte.Events.BuildEvents;
        this.buildEvents.OnBuildDone += new _dispBuildEvents_OnBuildDoneEventHandler(OnBuildDone);
        PopupServices.x.e(OnProjectsChanged);
    }

    public Uri ExecutorUri => new Uri("executor://VisualGDB/TestRunner");

    /// <summary>
    /// Used only for log text, so a failure to read the name gives "???" instead of a second
    /// exception.
    /// </summary>
    private static string GetProjectName(q11 project)
    {
        try
        {
            return project.z();
        }
        catch (Exception)
        {
            return "???";
        }
    }

    public IEnumerable<ITestContainer> TestContainers
    {
        get
        {
            List<ITestContainer> list = new List<ITestContainer>();
            try
            {
                var now = DateTime.Now;
                foreach (q11 project in PopupServices.p2.i1().m3().a_2(true))
                {
                    // Only .vgdbtests files that exist count, and whether any exist is passed on
                    // to wu3.d1.
                    string[] testSetFiles = project.j_2(".vgdbtests").EnsureNotNull()
                        .Where((string a) => File.Exists(a))
                        .ToArray();
                    // Each project has its own try block, so a failing project is logged and
                    // skipped while the rest are still listed.
                    try
                    {
                        var settingsFileInfo = project.i_2(null);
                        bool hasTestSets = testSetFiles.Length != 0;
                        VisualGDBProjectSettings2 settings = wu3.d1(settingsFileInfo, hasTestSets);
                        // A project without settings produces no container.
                        if (settings == null)
                        {
                            continue;
                        }
                        IDELevelProjectInfoForDebugging debugInfo = fx4.c(project, settings);
                        // One object is reused for every file of this project; AddTestContainer
                        // serializes it right after setting Target, so each file gets the values
                        // current at that call.
                        VisualGDBTestContainer testContainer = new VisualGDBTestContainer
                        {
                            SettingsFile = settingsFileInfo.SettingsFile,
                            ExtendedInfo = debugInfo,
                            TestSetFiles = testSetFiles
                        };
                        // With test sets, a container for them is written first; TestSetFiles is
                        // then cleared so the target containers that follow carry none. E.g. a
                        // project with two unit test targets and a .vgdbtests file yields three
                        // containers.
                        if (hasTestSets)
                        {
                            AddTestContainer(list, project, settings, testContainer, null);
                            testContainer.TestSetFiles = null;
                        }
                        var buildModel = project.l_2() as mw3;
                        if (buildModel != null)
                        {
                            var targets = buildModel.j3();
                            // Without unit test targets, or without an mw3 build model, a single
                            // container with a null target is written.
                            if (targets != null && targets.Length != 0)
                            {
                                foreach (UnitTestTargetInfo test in targets)
                                {
                                    AddTestContainer(list, project, settings, testContainer, test);
                                }
                            }
                            else
                            {
                                AddTestContainer(list, project, settings, testContainer, null);
                            }
                        }
                        else
                        {
                            AddTestContainer(list, project, settings, testContainer, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.f.c(ex, "Test dicovery for " + GetProjectName(project) + " failed");
                    }
                }
                var timeSpan = DateTime.Now - now;
                if (timeSpan.TotalMilliseconds > 500.0)
                {
                    Diagnostics2.f.m(string.Format("Warning: test discovery took {0:F0} msec", timeSpan.TotalMilliseconds));
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.f.c(ex, "Project enumeration for test discovery failed");
            }
            return list;
        }
    }

    private void AddTestContainer(List<ITestContainer> containers, q11 project, VisualGDBProjectSettings2 settings, VisualGDBTestContainer container, UnitTestTargetInfo target)
    {
        // Target is set on the shared object before it is serialized, so this call decides which
        // target the file describes.
        container.Target = target;
        using (wu3 projectContext = wu3.t1(settings, container, true, null))
        {
            // Without a project context, this call writes no file and adds no container.
            if (projectContext == null)
            {
                return;
            }
            string integrationSuffix = null;
            if (!container.TestSetFiles.IsNullOrEmpty())
            {
                integrationSuffix = "_integration";
            }
            byte[] content = BSPEngine.XmlTools.SaveObjectToByteArray(container);
            // The name is g_2() plus the target Suffix plus "_integration" when test sets are
            // present, e.g. "Proj" with suffix "_A" gives Proj_A.vgdbtestcontainer, and with test
            // sets and no target gives Proj_integration.vgdbtestcontainer.
            string containerPath = Path.Combine(projectContext.c1(), project.g_2() + target?.Suffix + integrationSuffix + ".vgdbtestcontainer");
            // The file is rewritten only when its bytes differ, so an unchanged container keeps
            // its last write time.
            if (!File.Exists(containerPath) || !File.ReadAllBytes(containerPath).SequenceEqual(content))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(containerPath));
                File.WriteAllBytes(containerPath, content);
            }
            containers.Add(new VisualGdbTestContainer(this, projectContext.s, containerPath, container.TestSetFiles));
        }
    }

    private static bool HasDebugInfo(IDELevelProjectInfoForDebugging info)
    {
        if (info == null)
        {
            return false;
        }
        if (info.TargetPath == null)
        {
            if ((info.DependentArtifacts?.Count ?? 0) == 0 && info.CMakeInfo == null)
            {
                return (info.ExtraProjectVariables?.Entries?.Length ?? 0) != 0;
            }
            return true;
        }
        return true;
    }

    /// <summary>
    /// Any build, whatever its scope or action, signals that the containers may have changed.
    /// </summary>
    private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
    {
        testContainersUpdated?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler TestContainersUpdated
    {
        // A compare-and-exchange loop retried until no other thread changed the delegate between
        // the read and the store.
        add
        {
            EventHandler current = testContainersUpdated;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler combined = (EventHandler)Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref testContainersUpdated, combined, expected);
            }
            while (current != expected);
        }
        remove
        {
            EventHandler current = testContainersUpdated;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler remaining = (EventHandler)Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref testContainersUpdated, remaining, expected);
            }
            while (current != expected);
        }
    }

    /// <summary>
    /// The project name is not used; any change signals an update.
    /// </summary>
    private void OnProjectsChanged(string name)
    {
        testContainersUpdated?.Invoke(this, EventArgs.Empty);
    }
}
