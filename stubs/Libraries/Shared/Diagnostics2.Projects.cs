// Stand-in for the GUI library's diagnostic logs (Diagnostics2): the channels that the project files write to.
using System;
using System.Diagnostics;

public static partial class Diagnostics2
{
    public static DiagnosticChannel f { get; } = new DiagnosticChannel("Tests");

    public static DiagnosticChannel o { get; } = new DiagnosticChannel("Projects");

    public static DiagnosticChannel Log { get; } = new DiagnosticChannel("Package");
}

/// <summary>One named diagnostic log; its lines go to the trace listeners.</summary>
public partial class DiagnosticChannel
{
    private readonly string m_Name;

    public DiagnosticChannel(string name)
    {
        m_Name = name;
    }

    public void WriteLine(string text) => Trace.WriteLine(text, m_Name);

    /// <summary>Logs a message.</summary>
    public void m(string text) => WriteLine(text);

    /// <summary>Logs an exception with what was being done.</summary>
    public void c(Exception exception, string text) => WriteLine(text + ": " + exception);
}
