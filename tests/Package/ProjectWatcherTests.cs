/*
 * Checks that IdePackageHost.ProjectWatcher subscribes to the solution's IVsSolutionEvents. It
 * passes each opened or closing project hierarchy, with its added or removed flag, on to the
 * ProjectLoadMonitor's e_2 and i_2 events. When disposed it unadvises with the cookie it got from
 * AdviseSolutionEvents.
 */
using System.Collections.Generic;
using EnvDTE;
using Ide;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using Xunit;

namespace Tests.Package
{
    /// <summary>The package's project watcher, over the IDE's solution (played here) and the package's project-load monitor.</summary>
    public class ProjectWatcherTests
    {
        [Fact]
        public void TheSolutionsProjectEventsReachTheMonitorUntilTheWatcherIsDisposed()
        {
            var log = new List<string>();
            IVsSolutionEvents sink = null;
            var solution = (IVsSolution)new IdeObject(log, "solution").Answer("AdviseSolutionEvents", a =>
            {
                sink = (IVsSolutionEvents)a[0];
                // The solution object keeps the sink and hands back cookie 7 through the out
                // parameter.
                a[1] = 7u;
                return 0;
            }).Object;
            var hierarchy = (IVsHierarchy)new IdeObject(log, "project").Object;
            var monitor = new ProjectLoadMonitor();
            var seen = new List<string>();
            monitor.e_2 += (h, added) => seen.Add("opened " + added + " " + (h == hierarchy));
            monitor.i_2 += (h, removed) => seen.Add("closing " + removed + " " + (h == hierarchy));

            var watcher = new IdePackageHost.ProjectWatcher((SolutionEvents)new IdeObject(log, "events").Object, solution, monitor);
            sink.OnAfterOpenProject(hierarchy, 0);
            // The fAdded argument, 0 and then 1, reaches the monitor as False and then True.
            sink.OnAfterOpenProject(hierarchy, 1);
            sink.OnBeforeCloseProject(hierarchy, 1);
            watcher.Dispose();

            Assert.Equal(new[] { "opened False True", "opened True True", "closing True True" }, seen);
            // The log shows that Dispose returned the same cookie.
            Assert.Contains("solution.UnadviseSolutionEvents(7)", log);
        }
    }
}
