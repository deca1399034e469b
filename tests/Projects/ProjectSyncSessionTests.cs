using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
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

            public VCProject u => null;

            public IDisposable n() => new System.IO.MemoryStream();
        }

        private static string[] Items(string file, string type) => XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == type && e.Attribute("Include") != null)
            .Select(e => e.Attribute("Include").Value + "|" + e.Elements().FirstOrDefault(c => c.Name.LocalName == "Filter")?.Value).ToArray();

        [Fact]
        public void ASessionAddsAndRemovesFilesInTheProjectAndFiltersFiles()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                session.CategorizedFolders.Sources.AddFile("new1.c");
                session.CategorizedFolders.Sources.AddFile(Path.Combine(Path.GetDirectoryName(project), "new2.c"));
                session.CategorizedFolders.Sources.RemoveFileByName("old.c");
                session.RootFolder.AddFolder("docs").AddFile("readme.txt");
                session.RequestOfflineUpdate();
            }

            Assert.Equal(new[] { "main.c|", "new1.c|", "new2.c|" }, Items(project, "ClCompile"));
            Assert.Equal(new[] { "readme.txt|" }, Items(project, "None"));
            Assert.Equal(new[] { "main.c|Source Files", "new1.c|Source Files", "new2.c|Source Files" }, Items(project + ".filters", "ClCompile"));
            Assert.Equal(new[] { "readme.txt|docs" }, Items(project + ".filters", "None"));
            Assert.Contains("docs|", Items(project + ".filters", "Filter"));
        }

        [Fact]
        public void RemovingAFolderDropsItsFilterAndItsFiles()
        {
            string project = ProjectFixture.CopyProject(ProjectFixture.NewFolder(), "App");
            using (var session = new ProjectSyncSession(new EditedProject(project), "test"))
            {
                session.RootFolder.RemoveSubfolderByName("Header Files");
                session.SetPackageInformation(new VisualGDB.Interfaces.Plugins.ProjectPackageInformation { ToolchainID = "arm-eabi", BSP_ID = "com.example.bsp" });
            }

            Assert.Empty(Items(project, "ClInclude"));
            Assert.DoesNotContain("Header Files|", Items(project + ".filters", "Filter"));
            var definitions = XDocument.Load(project).Descendants().Single(e => e.Attribute("Label")?.Value == "VisualGDBPackageDefinitions");
            Assert.Equal("arm-eabi", definitions.Elements().Single(e => e.Name.LocalName == "ToolchainID").Value);
        }
    }
}
