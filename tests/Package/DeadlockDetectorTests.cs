using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.Package
{
    [CollectionDefinition(nameof(DeadlockDetectorTests), DisableParallelization = true)]
    public class DeadlockDetectorCollection
    {
    }

    [Collection(nameof(DeadlockDetectorTests))]
    public class DeadlockDetectorTests
    {
        // The package creates the watchdog on its UI thread when a timeout is set (IdePackageHost's constructor); here a
        // thread of its own plays that UI thread and pumps its messages.
        [Fact]
        public void TheWatchdogSeesTheUiThreadAliveWhileItPumpsMessages()
        {
            var other = PopupServices.Preferences.Get().Common.Other;
            other.DeadlockCheckTimeout = 60000;
            bool refreshed = false;
            long sinceRefresh = -1;
            var uiThread = new Thread(() =>
            {
                // As in the package's start, a control is created on the UI thread before the watchdog.
                using (var control = new Control())
                    control.CreateControl();
                var detector = new DeadlockDetector();
                try
                {
                    var before = detector.LastActivityTime;
                    var clock = Stopwatch.StartNew();
                    while (detector.LastActivityTime == before && clock.ElapsedMilliseconds < 15000)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    refreshed = detector.LastActivityTime != before;
                    sinceRefresh = detector.LastActivityTime.GetElapsedMilliseconds();
                }
                finally
                {
                    detector.Dispose();
                }
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            uiThread.Join();
            other.DeadlockCheckTimeout = 0;
            Assert.True(refreshed);
            Assert.InRange(sinceRefresh, 0, 1000);
        }
    }
}
