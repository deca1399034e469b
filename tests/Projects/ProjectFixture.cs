using System;
using System.IO;

namespace Tests.Projects
{
    /// <summary>A fresh folder with copies of the data of tests/data/projects.</summary>
    static class ProjectFixture
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "projects-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Copies App.vcxproj and its filters as <paramref name="name"/>.vcxproj into a folder of its own; returns the project's path.</summary>
        public static string CopyProject(string root, string name)
        {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(dir);
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "projects");
            string project = Path.Combine(dir, name + ".vcxproj");
            File.Copy(Path.Combine(data, "App.vcxproj"), project);
            File.Copy(Path.Combine(data, "App.vcxproj.filters"), project + ".filters");
            return project;
        }
    }
}
