// Stands in for the GUI library's error reporter (ErrorReporter): the members the debugger integration calls.
using System;

public static partial class ErrorReporter
{
	/// <summary>Reports an error to the user; with no IDE here it goes to the error stream.</summary>
	public static void ReportException(Exception exception) => Console.Error.WriteLine(exception);

	/// <summary>Shows a message in the IDE's status bar; here it goes to the error stream.</summary>
	public static void ShowStatusMessage(string message) => Console.Error.WriteLine(message);
}
