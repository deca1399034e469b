// Stand-in for the GUI library's error reporter (message boxes in the IDE): the AI engine host's question box.
using System;
using Dravidor.GUI.Portable.Dialogs;

public static partial class ErrorReporter
{
    /// <summary>Who answers the questions: the IDE's message box, or a test playing the user. With nobody to ask, a question is cancelled.</summary>
    public static Func<string, CommonDialogResult> QuestionHandler;

    public static CommonDialogResult ShowQuestion(string format, params object[] args) => QuestionHandler?.Invoke(string.Format(format, args)) ?? CommonDialogResult.Cancel;
}
