/*
 * Runs ProjectSyncSession over copies of a project and checks what the session leaves behind. When
 * the project's u is null, the session edits the .vcxproj and its .filters file, or a .vcproj's
 * Files element, directly: it adds, moves and removes items and filters. When u holds a VCProject,
 * a small batch of changes goes through that model instead and the project file is not touched.
 * Items reads the results back as "Include|Filter" strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ide;
using Microsoft.VisualStudio.VCProjectEngine;
using VisualGDB.Interfaces.Plugins;
using Xunit;

namespace Tests.Projects
{
    public class ProjectSyncSessionTests
    {
        /// <summary>A project whose file list is edited by rewriting its file (the IDE's project model is not loaded).</summary>
        private class EditedProject : ProjectFileModel, bt4
        {
            public EditedProject(string path) : base(path)
            {
            }

            public IEnumerable<VCFile> b => Enumerable.Empty<VCFile>();

            /// <summary>
            /// Left null, the session rewrites the project file; the last two tests set it to a
            /// VCProject built from IdeObject answers.
            /// </summary>
            public VCProject u { get; set; }

            public IDisposable n() => new System.IO.MemoryStream();
        }

        /// <summary>
        /// Gives one "Include|Filter" string per element of the given local name that has an
        /// Include attribute, with an empty filter when there is no Filter child; for example
        /// "main.c|Source Files" from a .filters file and "main.c|" from the project itself.
        /// </summary>
        private static string[] Items(string file, string type) => XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == type && e.Attribute("Include") != null)
            .Select(e => e.Attribute("Include").Value + "|" + e.Elements().FirstOrDefault(c => c.Name.LocalName == "Filter")?.Value).ToArray();

        [Fact]
        public void ASessionAddsAndRemovesFilesInTheProjectAndFiltersFiles()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                // A bare name and a full path inside the project folder both end up as a plain
                // relative Include.
                session.CategorizedFolders.Sources.AddFile("new1.c");
                session.CategorizedFolders.Sources.AddFile(Path.Combine(Path.GetDirectoryName(project), "new2.c"));
                session.CategorizedFolders.Sources.RemoveFileByName("old.c");
                // The readme goes in as a None item, filed under a new docs filter.
                session.RootFolder.AddFolder("docs").AddFile("readme.txt");
                // The queued changes reach both files by the time the session is disposed.
                session.RequestOfflineUpdate();
            }

            // old.c is gone, while main.c, which the copied project already held, stays.
            Assert.Equal(new[] { "main.c|", "new1.c|", "new2.c|" }, Items(project, "ClCompile"));
            Assert.Equal(new[] { "readme.txt|" }, Items(project, "None"));
            Assert.Equal(new[] { "main.c|Source Files", "new1.c|Source Files", "new2.c|Source Files" }, Items(project + ".filters", "ClCompile"));
            Assert.Equal(new[] { "readme.txt|docs" }, Items(project + ".filters", "None"));
            Assert.Contains("docs|", Items(project + ".filters", "Filter"));
        }

        [Fact]
        public void AFileMovedToAnotherFolderKeepsItsItem()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                session.CategorizedFolders.Sources.RemoveFileByName("old.c");
                // Moving old.c to the root keeps its ClCompile item but drops its .filters entry,
                // because the root has no filter.
                session.RootFolder.AddFileByFullPath(Path.Combine(Path.GetDirectoryName(project), "old.c"));
                session.RequestOfflineUpdate();
            }

            Assert.Equal(new[] { "main.c|", "old.c|" }, Items(project, "ClCompile"));
            Assert.Equal(new[] { "main.c|Source Files" }, Items(project + ".filters", "ClCompile"));
        }

        [Fact]
        public void RemovingAFolderDropsItsFilterAndItsFiles()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                session.RootFolder.RemoveSubfolderByName("Header Files");
                // This session calls no RequestOfflineUpdate, yet both the removed folder and the
                // package definitions reach the project file.
                session.SetPackageInformation(new VisualGDB.Interfaces.Plugins.ProjectPackageInformation { ToolchainID = "arm-eabi", BSP_ID = "com.example.bsp" });
            }

            Assert.Empty(Items(project, "ClInclude"));
            Assert.DoesNotContain("Header Files|", Items(project + ".filters", "Filter"));
            var definitions = XDocument.Load(project).Descendants().Single(e => e.Attribute("Label")?.Value == "VisualGDBPackageDefinitions");
            Assert.Equal("arm-eabi", definitions.Elements().Single(e => e.Name.LocalName == "ToolchainID").Value);
        }

        [Fact]
        public void AVcprojSessionRewritesTheFileList()
        {
            string project = Path.Combine(ProjectFixture.NewFolder(), "Old.vcproj");
            // A .vcproj keeps its files as File elements with a RelativePath, under Filter
            // elements inside Files.
            File.WriteAllText(project, "<VisualStudioProject><Files><Filter Name=\"Source Files\" Filter=\"cpp;c\"><File RelativePath=\".\\a.c\" /></Filter></Files></VisualStudioProject>");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                session.CategorizedFolders.Sources.AddFile("b.c");
                session.CategorizedFolders.Sources.RemoveFileByName("a.c");
                session.CategorizedFolders.Headers.AddFile("b.h");
                session.RequestOfflineUpdate();
            }

            var files = XDocument.Load(project).Descendants("File").Select(f => f.Parent.Attribute("Name")?.Value + "|" + f.Attribute("RelativePath").Value);
            // b.c is written with a ".\" prefix under Source Files. b.h has no Header Files filter
            // to go to, so it sits under an element with no Name.
            Assert.Equal(new[] { "|.\\b.h", "Source Files|.\\b.c" }, files.OrderBy(f => f));
        }

        [Fact]
        public void ASmallBatchGoesThroughTheIdesProjectModel()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            string dir = Path.GetDirectoryName(project);
            var log = new List<string>();
            // Any collection the model hands out simply enumerates these items.
            object Collection(params object[] items) => new IdeObject(log, "Collection").Answer("GetEnumerator", a => items.GetEnumerator()).Object;
            var old = new IdeObject(log, "old.c").Answer("get_FullPath", a => Path.Combine(dir, "old.c")).Object;
            object Configuration(string name) => new IdeObject(log, name).Answer("get_Name", a => name).Answer("get_Tool", a => new IdeObject(log, name + " tool").Object).Object;
            var configurations = new[] { Configuration("Debug|VisualGDB"), Configuration("Release|VisualGDB") };
            // FileConfigurations is one-based like the other IDE collections, so Item(1) is Debug.
            var fileConfigurations = new IdeObject(log, "FileConfigurations").Answer("get_Count", a => 2).Answer("Item", a => configurations[(int)a[0] - 1]).Object;
            var sources = new IdeObject(log, "Source Files").Answer("get_Name", a => "Source Files").Answer("get_Filter", a => "cpp;c")
                .Answer("get_Files", a => Collection(old)).Answer("AddFile", a => new IdeObject(log, "VCFile").Answer("get_FileConfigurations", b => fileConfigurations).Object).Object;
            var vcProject = (VCProject)new IdeObject(log, "VCProject").Answer("get_Filters", a => Collection(sources)).Object;
            string before = File.ReadAllText(project);
            using (var session = new ProjectSyncSession(new EditedProject(project) { u = vcProject }, "test"))
            {
                session.CategorizedFolders.Sources.AddFile("new1.c");
                session.CategorizedFolders.Sources.RemoveFileByName("old.c");
                // The setting names only Debug, so it must reach the Debug|VisualGDB
                // configuration's tool and not Release|VisualGDB.
                session.CategorizedFolders.Sources.AddFileByFullPath(Path.Combine(dir, "new2.c"), new AdvancedFileConfiguration { Settings = new[] { new ConditionalSetting { ConfigurationName = "Debug", SettingName = "ExcludedFromBuild", SettingValue = "true" } } });
            }

            Assert.Contains("Source Files.AddFile(new1.c)", log);
            Assert.Contains("Debug|VisualGDB tool.SetPropertyValue(ExcludedFromBuild, true)", log);
            Assert.DoesNotContain(log, l => l.StartsWith("Release|VisualGDB tool.SetPropertyValue"));
            Assert.Contains("old.c.Remove()", log);
            // old.c, already among the filter's Files, is removed through its own Remove and never
            // re-added.
            Assert.DoesNotContain("Source Files.AddFile(old.c)", log);
            // With the model in use, the project file stays exactly as it was.
            Assert.Equal(before, File.ReadAllText(project));
        }

        [Fact]
        public void ReplacedContentsWithMacrosAreCheckedAgainstTheProjectModel()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            var log = new List<string>();
            object Collection(params object[] items) => new IdeObject(log, "Collection").Answer("GetEnumerator", a => items.GetEnumerator()).Object;
            // The reference carries both the file's full path and its macro form.
            var reference = new VisualGDB.Interfaces.Plugins.FlexibleFileReference { ExpandedFullPath = Path.Combine(Path.GetDirectoryName(project), "src", "b.c"), UnexpandedFormIfRelevant = "$(SRC)/b.c" };
            void Sync(string fileInModel, string unexpanded)
            {
                // The model holds a single file with the given name and unexpanded path, and no
                // filters.
                var file = new IdeObject(log, fileInModel).Answer("get_Name", a => fileInModel).Answer("get_UnexpandedRelativePath", a => unexpanded).Object;
                var vcProject = (VCProject)new IdeObject(log, "VCProject").Answer("get_Files", a => Collection(file)).Answer("get_Filters", a => Collection()).Object;
                using (var session = new ProjectSyncSession(new EditedProject(project) { u = vcProject }, "test"))
                    session.RootFolder.ReplaceContents(new[] { reference });
            }

            string before = File.ReadAllText(project);
            // The model already lists $(SRC)/b.c, so the replacement changes nothing: no AddFile
            // call and no write.
            Sync("b.c", "$(SRC)/b.c");
            Assert.Equal(before, File.ReadAllText(project));
            Assert.DoesNotContain(log, l => l.Contains("AddFile"));

            Sync("a.c", "$(SRC)/a.c");
            // A model holding only a.c makes the session write b.c into the project file, in its
            // macro form.
            Assert.Contains("$(SRC)/b.c|", Items(project, "ClCompile"));
        }
    }
}
