/*
 * Adds projects to the solution list that VisualGdbTestContainerDiscoverer watches and checks the
 * containers it produces. A project gets one container when its Debug settings name a MainBinary
 * that exists, plus one more when the project lists a .vgdbtests set. Each container is written as
 * a .vgdbtestcontainer file that VisualGDBTestDiscoverer then reads. Unchanged files are not
 * rewritten, a newer program makes a container compare as changed, and a finished build raises
 * TestContainersUpdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using Ide;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using TestTestDiscoverer;
using Xunit;

namespace Tests.Projects
{
    public class TestContainerTests : ITestCaseDiscoverySink, IMessageLogger
    {
        private readonly List<TestCase> m_Cases = new List<TestCase>();

        public void SendTestCase(TestCase discoveredTest) => m_Cases.Add(discoveredTest);

        /// <summary>
        /// Any error-level message fails the test; warnings and information pass.
        /// </summary>
        public void SendMessage(TestMessageLevel testMessageLevel, string message) => Assert.True(testMessageLevel != TestMessageLevel.Error, message);

        /// <summary>A project of the stand-in solution, with its settings and the test list that stands in for its built program.</summary>
        private static ProjectFileModel MakeProject(string root, string name, string tests, string testSet = null)
        {
            string project = ProjectFixture.CopyProject(root, name);
            string dir = Path.GetDirectoryName(project);
            // MainBinary is relative to the project folder and points at the tests file written
            // just below.
            File.WriteAllText(Path.Combine(dir, name + "-Debug.vgdbsettings"), "<VisualGDBProjectSettings2><MainBinary>bin/" + name + ".tests</MainBinary></VisualGDBProjectSettings2>");
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            File.WriteAllText(Path.Combine(dir, "bin", name + ".tests"), tests);
            if (testSet != null)
            {
                // The set is added by text replacement, so the copied project must contain exactly
                // this ClInclude element for the None item to appear.
                File.WriteAllText(project, File.ReadAllText(project).Replace("<ClInclude Include=\"main.h\" />", "<ClInclude Include=\"main.h\" /><None Include=\"smoke.vgdbtests\" />"));
                File.WriteAllText(Path.Combine(dir, "smoke.vgdbtests"), testSet);
            }
            return new ProjectFileModel(project);
        }

        /// <summary>The IDE's services with a DTE whose build events hand their OnBuildDone handler to <paramref name="buildDone"/>.</summary>
        private static IServiceProvider StandInIde(out _dispBuildEvents_OnBuildDoneEventHandler[] buildDone)
        {
            // A lambda can't capture an out parameter, so the handler array is shared through the
            // local handlers instead.
            var handlers = buildDone = new _dispBuildEvents_OnBuildDoneEventHandler[1];
            var log = new List<string>();
            // add_OnBuildDone returns nothing, so the call returns null after keeping the handler.
            var buildEvents = new IdeObject(log, "BuildEvents").Answer("add_OnBuildDone", a => { handlers[0] = (_dispBuildEvents_OnBuildDoneEventHandler)a[0]; return null; }).Object;
            var events = new IdeObject(log, "Events").Answer("get_BuildEvents", a => buildEvents).Object;
            var dte = new IdeObject(log, "DTE").Answer("get_Events", a => events).Object;
            var services = new IdeServices();
            services.Services[typeof(DTE)] = dte;
            return services;
        }

        [Fact]
        public void ProjectsOfTheSolutionGiveContainersThatPart001Lists()
        {
            string root = ProjectFixture.NewFolder();
            var app = MakeProject(root, "App", "Math::Adds @ main.c:3\n");
            var lib = MakeProject(root, "Lib", "Io::Reads\n", "Smoke::Boots\n");
            // The discoverer takes the IDE's services, whose DTE hands its OnBuildDone handler to
            // buildDone.
            var discoverer = new VisualGdbTestContainerDiscoverer(StandInIde(out var buildDone));
            int updates = 0;
            discoverer.TestContainersUpdated += (s, e) => updates++;
            var solution = PopupServices.p2.i1().m3();
            try
            {
                solution.Add(app);
                solution.Add(lib);
                // Each Add raised TestContainersUpdated once.
                Assert.Equal(2, updates);

                var containers = discoverer.TestContainers.ToList();
                string appContainer = Path.Combine(root, "App", "App.vgdbtestcontainer");
                string libIntegration = Path.Combine(root, "Lib", "Lib_integration.vgdbtestcontainer");
                string libContainer = Path.Combine(root, "Lib", "Lib.vgdbtestcontainer");
                // The test set gives Lib a second container, Lib_integration, which is listed
                // before Lib's own.
                Assert.Equal(new[] { appContainer, libIntegration, libContainer }, containers.Select(c => c.Source));

                new VisualGDBTestDiscoverer().DiscoverTests(containers.Select(c => c.Source), null, this, this);
                // Cases come in container order, and a line such as "Math::Adds @ main.c:3"
                // becomes the name Math.Adds with main.c as its code file.
                Assert.Equal(new[] { "Math.Adds", "Smoke.Boots", "Io.Reads" }, m_Cases.Select(c => c.FullyQualifiedName));
                Assert.Equal("main.c", m_Cases[0].CodeFilePath);

                // A second enumeration leaves unchanged files untouched and gives equal containers.
                var old = new DateTime(2020, 1, 1);
                File.SetLastWriteTime(appContainer, old);
                var again = discoverer.TestContainers.ToList();
                Assert.Equal(old, File.GetLastWriteTime(appContainer));
                // A CompareTo of 0 means the container counts as unchanged.
                Assert.Equal(0, again[0].CompareTo(containers[0]));

                // A rebuilt program makes the container compare as changed; a build refreshes the test window.
                File.SetLastWriteTime(Path.Combine(root, "App", "bin", "App.tests"), DateTime.Now.AddMinutes(1));
                Assert.NotEqual(0, discoverer.TestContainers.First().CompareTo(containers[0]));
                // Invoking the captured OnBuildDone handler for a solution build raises one more
                // update.
                buildDone[0](vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
                Assert.Equal(3, updates);
            }
            finally
            {
                // The projects are removed even when an assertion fails, so later tests start
                // without them.
                solution.Remove(app);
                solution.Remove(lib);
            }
        }

        [Fact]
        public void ProjectsWithoutSettingsOrProgramGiveNoContainer()
        {
            string root = ProjectFixture.NewFolder();
            var noSettings = new ProjectFileModel(ProjectFixture.CopyProject(root, "Plain"));
            var noProgram = MakeProject(root, "Empty", "");
            // These overwrite the settings MakeProject wrote: one has no MainBinary, the other is
            // not XML.
            File.WriteAllText(Path.Combine(root, "Empty", "Empty-Debug.vgdbsettings"), "<VisualGDBProjectSettings2 />");
            var broken = MakeProject(root, "Broken", "");
            File.WriteAllText(Path.Combine(root, "Broken", "Broken-Debug.vgdbsettings"), "not xml");
            var discoverer = new VisualGdbTestContainerDiscoverer(StandInIde(out _));
            var solution = PopupServices.p2.i1().m3();
            try
            {
                solution.Add(noSettings);
                solution.Add(noProgram);
                solution.Add(broken);
                Assert.Empty(discoverer.TestContainers);
                Assert.Empty(Directory.GetFiles(root, "*.vgdbtestcontainer", SearchOption.AllDirectories));
            }
            finally
            {
                solution.Remove(noSettings);
                solution.Remove(noProgram);
                solution.Remove(broken);
            }
        }
    }
}
