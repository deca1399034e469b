// Stand-in for the GUI library's error reporter (message boxes in the IDE): the members the command files call.
using System;

public static partial class ErrorReporter
{
    /// <summary>Reports an exception to the user; here it goes to the standard error stream.</summary>
    public static void Report(Exception ex)
    {
        Console.Error.WriteLine("Error: " + ex);
    }

    public static void x(Exception ex) => Report(ex);
}
