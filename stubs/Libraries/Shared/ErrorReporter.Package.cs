// Stand-in for the GUI library's error reporter (message boxes in the IDE): the package start's prompts and notices. There is
// no one to answer a prompt here: each is written to the error stream and answered No.
using System;

public static partial class ErrorReporter
{
    /// <summary>A Yes/No question.</summary>
    public static bool j1(string question) => AskYesNo(question);

    public static bool AskYesNo(string question)
    {
        Console.Error.WriteLine(question + " (answered No)");
        return false;
    }

    public static bool AskYesNoFormat(string format, object[] args) => AskYesNo(string.Format(format, args));

    public static void ShowInfo(string message) => Console.Error.WriteLine(message);

    public static void b(string message) => Console.Error.WriteLine(message);

    public static void h1(string format, Exception ex, CommonMessageBoxButtons buttons) => Console.Error.WriteLine(string.Format(format, ex.Message));
}
