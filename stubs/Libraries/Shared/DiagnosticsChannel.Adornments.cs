// Stand-in for the core library's log channel (the type of Diagnostics2's channels): the member the editor adornments call.
using System;

public partial class DiagnosticsChannel
{
    public void HandleException(Exception ex, string message) => LogException(ex, message);
}
