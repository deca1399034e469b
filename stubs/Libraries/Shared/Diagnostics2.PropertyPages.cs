// Stand-in for the core library's diagnostics channels (Diagnostics2): the member that the property pages call.
using System;
using System.Diagnostics;

public partial class DiagnosticsChannel
{
    /// <summary>Logs a failure that the caller has recovered from, without throwing.</summary>
    public void HandleError(Exception ex, string context)
    {
        Trace.TraceError("[{0}] {1}: {2}", Name, context, ex);
    }
}
