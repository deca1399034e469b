/*
 * Feeds files to VisualGDBTestDiscoverer.DiscoverTests, with this class acting as both logger and
 * sink, and checks what comes out. Each test in a .vgdbtestcontainer becomes one TestCase carrying
 * its name, source, code file, line and the VisualGDB executor URI, with ids that repeat across
 * runs. A container that won't parse gives an error message without stopping the rest. A settings
 * file gives nothing, and a missing program gives a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using TestTestDiscoverer;
using Xunit;

namespace Tests.Part001
{
    public class DiscovererTests : IMessageLogger, ITestCaseDiscoverySink
    {
        private readonly List<TestCase> m_Cases = new List<TestCase>();
        private readonly List<(TestMessageLevel level, string text)> m_Messages = new List<(TestMessageLevel, string)>();

        public void SendMessage(TestMessageLevel testMessageLevel, string message) => m_Messages.Add((testMessageLevel, message));

        public void SendTestCase(TestCase discoveredTest) => m_Cases.Add(discoveredTest);

        /// <summary>
        /// Test data sits in a data folder beside the test assembly.
        /// </summary>
        internal static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);

        private void Discover(params string[] sources) => new VisualGDBTestDiscoverer().DiscoverTests(sources, null, this, this);

        [Fact]
        public void ListsEachTestOfAContainer()
        {
            string container = Data("prog.vgdbtestcontainer");
            Discover(container);

            Assert.Equal(new[] { "Adds", "Subtracts", "Concat" }, m_Cases.Select(c => c.DisplayName));
            var adds = m_Cases[0];
            Assert.Equal("Math.Adds", adds.FullyQualifiedName);
            Assert.Equal(container, adds.Source);
            Assert.Equal("math.cpp", adds.CodeFilePath);
            Assert.Equal(10, adds.LineNumber);
            Assert.Equal(new Uri("executor://VisualGDB/TestRunner"), adds.ExecutorUri);
            Assert.Equal("unknown.cpp", m_Cases[2].CodeFilePath);
            // Ids are distinct within a run, and a fresh instance discovering the same container
            // gets the same ids in the same order.
            Assert.Equal(3, m_Cases.Select(c => c.Id).Distinct().Count());

            var again = new DiscovererTests();
            again.Discover(container);
            Assert.Equal(m_Cases.Select(c => c.Id), again.m_Cases.Select(c => c.Id));
        }

        [Fact]
        public void ABrokenContainerIsReportedAndTheNextOneStillListed()
        {
            // The broken container comes first, so the three cases show that its failure did not
            // end the run.
            Discover(Data("broken.vgdbtestcontainer"), Data("prog.vgdbtestcontainer"));

            Assert.Contains(m_Messages, m => m.level == TestMessageLevel.Error && m.text.Contains("XmlException"));
            Assert.Equal(3, m_Cases.Count);
        }

        [Fact]
        public void SettingsSourcesGiveNoTests()
        {
            Discover(Data("prog.vgdbsettings"));

            Assert.Empty(m_Cases);
            Assert.Empty(m_Messages);
        }

        [Fact]
        public void AMissingTargetIsWarnedThroughTheQueuedLogger()
        {
            // The container is copied into an empty folder, so the prog.tests file it names is not
            // beside it.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string container = Path.Combine(dir, "gone.vgdbtestcontainer");
            File.WriteAllText(container, File.ReadAllText(Data("prog.vgdbtestcontainer")));

            Discover(container);

            Assert.Empty(m_Cases);
            var warning = Assert.Single(m_Messages, m => m.level == TestMessageLevel.Warning);
            Assert.Contains("prog.tests was not found", warning.text);
        }
    }
}
