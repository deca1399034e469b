// Stands in for the GUI library's error and message reporter (ErrorReporter): the language service's members.
public static partial class ErrorReporter
{
    public static void Report(string message) => System.Diagnostics.Trace.WriteLine(message, "VisualGDB");
}
