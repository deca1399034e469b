// Stand-in for the core library's diagnostics channels (Diagnostics2) that the editor adornments log to.
public static partial class Diagnostics2
{
    public static readonly DiagnosticsChannel Debug = new DiagnosticsChannel("Debug");
    public static readonly DiagnosticsChannel Info = new DiagnosticsChannel("Info");
    public static readonly DiagnosticsChannel Tagging = new DiagnosticsChannel("Tagging");
    public static readonly DiagnosticsChannel Editor = new DiagnosticsChannel("Editor");
    public static readonly DiagnosticsChannel t1 = new DiagnosticsChannel("Buffers");
    public static readonly DiagnosticsChannel e2 = new DiagnosticsChannel("Changesets");
    public static readonly DiagnosticsChannel m = new DiagnosticsChannel("Outlining");
}
