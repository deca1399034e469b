using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.Package
{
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
                while (detector.LastActivityTime == before && clock.ElapsedMilliseconds < 8000)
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
