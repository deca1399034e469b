// Stands in for types of the debugger back end, its settings model and the suggestion engine that files without imports name (global namespace).
public partial class GDBDebugEngine
{
}

/// <summary>The logger that the language service hands to its parts: keeps the messages and writes them to the trace.</summary>
public partial class ExtentProvider
{
    public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();

    public void LogMessage(string message, LogLevel level)
    {
        lock (Messages)
            Messages.Add($"[{level}] {message}");
        System.Diagnostics.Trace.WriteLine(message, level.ToString());
    }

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

public partial struct CommandResult
{
}
