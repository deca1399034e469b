// Stand-in for the core library's diagnostics channels (Diagnostics2): the default channel and the member that the property pages call.
using System;
using System.Diagnostics;

public static partial class Diagnostics2
{
    public static readonly DiagnosticsChannel Default2 = new DiagnosticsChannel("Default");
}

/// <summary>A named log channel; messages go to the trace listeners.</summary>
public partial class DiagnosticsChannel
{
    public string Name { get; }

    public DiagnosticsChannel(string name)
    {
        Name = name;
    }

    /// <summary>Logs a failure that the caller has recovered from, without throwing.</summary>
    public void HandleError(Exception ex, string context)
    {
        Trace.TraceError("[{0}] {1}: {2}", Name, context, ex);
    }
}
