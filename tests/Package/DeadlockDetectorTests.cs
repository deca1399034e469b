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

    // The WinForms timer is served by the message loop of the thread that made it; other tests' loops are kept out of its way.
    [Collection(nameof(DeadlockDetectorTests))]
    public class DeadlockDetectorTests
    {
        // The package creates the watchdog on its UI thread when a timeout is set (IdePackageHost's constructor).
        [Fact]
        public void TheWatchdogSeesTheUiThreadAliveWhileItPumpsMessages()
        {
            var other = PopupServices.Preferences.Get().Common.Other;
            other.DeadlockCheckTimeout = 60000;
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
                Assert.NotSame(before, detector.LastActivityTime);
                Assert.True(detector.LastActivityTime.GetElapsedMilliseconds() < 1000);
            }
            finally
            {
                detector.Dispose();
                other.DeadlockCheckTimeout = 0;
            }
        }
    }
}
