// Stand-in for the debugger back end's test-container model, which no registry serves. Part 002 writes it
// (VisualGdbTestContainerDiscoverer) and part 001 reads it (TestContainer.Open): one XML format for both.
using System.Collections.Generic;

namespace VisualGDB
{
    public class VisualGDBTestContainer
    {
        public string SettingsFile;
        public IDELevelProjectInfoForDebugging ExtendedInfo;
        public string[] TestSetFiles;
        public UnitTestTargetInfo Target;
    }

    public class UnitTestTargetInfo
    {
        public string Suffix;
    }

    public class IDELevelProjectInfoForDebugging
    {
        /// <summary>The built program whose tests the container lists.</summary>
        public string TargetPath;
        public List<string> DependentArtifacts;
        public string CMakeInfo;
        public ProjectVariableList ExtraProjectVariables;
    }

    public class ProjectVariableList
    {
        public string[] Entries;
    }
}
