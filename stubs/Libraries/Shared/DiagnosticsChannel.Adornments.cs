// Stand-in for the core library's log channel (the type of Diagnostics2's channels): the members the editor adornments call.
using System;

public partial class DiagnosticsChannel
{
    public void HandleException(Exception ex, string message) => LogException(ex, message);

    /// <summary>Logs a message (the short name the obfuscated callers use).</summary>
    public void m(string message) => Log(message);

    /// <summary>Logs an exception (the short name the obfuscated callers use).</summary>
    public void c(Exception ex, string message) => LogException(ex, message);
}
