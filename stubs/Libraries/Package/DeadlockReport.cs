// Plain stand-in for the GUI library's deadlock report dialog (VisualGDB.Common_GUI.WPF.DeadlockReportWindow, a WPF window of another library).
using System;
using System.Diagnostics;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>What the report dialog asks of the watchdog that raised it.</summary>
    public partial interface IDeadlockInfoProvider
    {
        ActivityTimestamp LastActivityTime { get; }
        StackTrace GetUpdatedStackTrace();
    }

    public partial class DeadlockReportWindow
    {
        public object DataContext { get; set; }

        public partial class Controller : IDisposable
        {
            public Controller(StackTrace stackTrace, IDeadlockInfoProvider provider)
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
