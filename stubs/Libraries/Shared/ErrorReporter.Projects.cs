// Stand-in for the GUI library's message boxes (ErrorReporter): the questions that the project files ask.
using Dravidor.GUI.Portable.Dialogs;

public static partial class ErrorReporter
{
    /// <summary>Asks a yes/no question (through <see cref="QuestionHandler"/>); with nobody to answer, the answer is "no".</summary>
    public static bool AskUserYesNo(string question) => QuestionHandler?.Invoke(question) == CommonDialogResult.Yes;

    /// <summary>Asks whether to retry a failed step.</summary>
    public static bool r(string question) => AskUserYesNo(question);
}
