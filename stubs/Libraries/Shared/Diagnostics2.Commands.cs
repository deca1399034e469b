// Stand-in for the core library's diagnostics channels (Diagnostics2): the channels and members the command files call.
using System;
using System.Diagnostics;

public static partial class Diagnostics2
{
    public static readonly DiagnosticsChannel Main = new DiagnosticsChannel("Main");
    public static readonly DiagnosticsChannel a = new DiagnosticsChannel("Projects");
    public static readonly DiagnosticsChannel g2 = new DiagnosticsChannel("Terminal");
    public static readonly DiagnosticsChannel u = new DiagnosticsChannel("Package");
}

public partial class DiagnosticsChannel
{
    /// <summary>Logs a message.</summary>
    public void m(string text) => Log(text);

    /// <summary>Logs an exception with what was being done.</summary>
    public void c(Exception exception, string text) => Trace.WriteLine(text + ": " + exception, Name);

    /// <summary>Logs an exception that the caller has recovered from.</summary>
    public void Report(Exception exception, string text) => c(exception, text);
}
