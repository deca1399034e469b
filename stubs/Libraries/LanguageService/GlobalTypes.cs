// Stands in for types of the debugger back end, its settings model and the suggestion engine that files without imports name (global namespace).
public partial class GDBDebugEngine
{
}

/// <summary>The logger that the language service hands to its parts: writes the messages to the trace.</summary>
public partial class ExtentProvider
{
    public void LogMessage(string message, LogLevel level) => System.Diagnostics.Trace.WriteLine(message, level.ToString());

    public void LogException(System.Exception ex, string context, LogSeverity severity)
    {
        LogMessage($"{ex.GetType().Name} {context}: {ex.Message}", severity == LogSeverity.Error ? LogLevel.Error : LogLevel.Warning);
    }
}

public partial class CommandContext
{
}

public partial class CommandArgs
{
}

/// <summary>What a typed character did to a completion session: a is true when the view filter skips its own handling of the key.</summary>
public partial struct CommandResult
{
    public bool a;

    /// <summary>True for a character that ends a completion session (one that cannot be part of an identifier).</summary>
    public static bool c(char ch) => !(char.IsLetterOrDigit(ch) || ch == '_');

    /// <summary>The result of a typed character; a commit by Tab or Enter consumes the key.</summary>
    public static CommandResult b(char ch, bool committed) => new CommandResult { a = committed && (ch == '\t' || ch == '\n' || ch == '\r') };
}
