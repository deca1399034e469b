// Stand-in for the GUI library's error reporter (ErrorReporter): the member the editor adornments call.
using System;

public static partial class ErrorReporter
{
    /// <summary>Tells the user something (to the error stream here).</summary>
    public static void d(string message) => Console.Error.WriteLine(message);
}
