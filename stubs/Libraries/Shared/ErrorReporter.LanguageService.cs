// Stands in for the GUI library's error and message reporter (ErrorReporter): the language service's members.
using System.Collections.Generic;

public static partial class ErrorReporter
{
    /// <summary>The messages shown to the user, newest last.</summary>
    public static readonly List<string> Reports = new List<string>();

    public static void Report(string message)
    {
        lock (Reports)
            Reports.Add(message);
        System.Diagnostics.Trace.WriteLine(message, "VisualGDB");
    }
}
