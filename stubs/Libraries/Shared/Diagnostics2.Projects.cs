// Stand-in for the core library's diagnostics channels (Diagnostics2): the channels and the member that the project files write to.
public static partial class Diagnostics2
{
    public static readonly DiagnosticsChannel f = new DiagnosticsChannel("Tests");
    public static readonly DiagnosticsChannel o = new DiagnosticsChannel("Projects");
    public static readonly DiagnosticsChannel Log = new DiagnosticsChannel("Package");
}

public partial class DiagnosticsChannel
{
    public void WriteLine(string text) => Log(text);
}
