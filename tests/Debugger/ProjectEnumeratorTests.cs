/*
 * Walks a DTE solution built from IdeObject answers through DebuggerIntegration.ProjectEnumerator
 * and checks which projects it yields. C++ projects count both at the top level and inside
 * solution folders, where they are reached through each folder item's Object. The Miscellaneous
 * Files project, non-project items and entries that throw COMException are left out.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Ide;
using Xunit;

namespace Tests.Debugger
{
    public class ProjectEnumeratorTests
    {
        const string CppProjectKind = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
        const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        const string MiscellaneousFilesKind = "{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}";

        /// <summary>
        /// Shared by every IdeObject built in this class.
        /// </summary>
        readonly List<string> log = new List<string>();

        // A null item object stands for a broken item, whose Object throws.
        Project MakeProject(string name, string kind, params object[] itemObjects)
        {
            // Each item answers get_Object with its given object, or throws COMException when that
            // object is null, so one folder can hold broken, project and plain entries.
            var items = new IdeObject(log, name + " items").Answer("GetEnumerator", a => itemObjects.Select(o => new IdeObject(log, "item").Answer("get_Object", b => o ?? throw new COMException("unloaded")).Object).GetEnumerator()).Object;
            return (Project)new IdeObject(log, name).Answer("get_Kind", a => kind).Answer("get_ProjectItems", a => items).Object;
        }

        // The solution's projects as the debug back end sees them (DteSolutionHost.EnumerateProjects walks them).
        [Fact]
        public void ProjectsInSolutionFoldersAreListedWhileMiscellaneousFilesAndBrokenEntriesAreSkipped()
        {
            var first = MakeProject("First", CppProjectKind);
            var nested = MakeProject("Nested", CppProjectKind);
            var top = new object[] { first, MakeProject("Folder", SolutionFolderKind, null, nested, "readme.txt"), MakeProject("Misc", MiscellaneousFilesKind), null };
            // DTE collections index from one, so Item(i) reads top[i - 1]; the null last entry
            // throws like an unloaded project.
            var projects = new IdeObject(log, "Projects").Answer("get_Count", a => top.Length).Answer("Item", a => top[(int)a[0] - 1] ?? throw new COMException("unloaded")).Object;
            var solution = new IdeObject(log, "Solution").Answer("get_Projects", a => projects).Object;
            var dte = (DTE)new IdeObject(log, "DTE").Answer("get_Solution", a => solution).Object;

            // The order follows the walk: First, then Nested from inside Folder. The folder
            // itself, readme.txt, the broken entries and Misc add nothing.
            Assert.Collection(new DebuggerIntegration.ProjectEnumerator(dte).Projects, p => Assert.Same(first, p), p => Assert.Same(nested, p));
        }
    }
}
