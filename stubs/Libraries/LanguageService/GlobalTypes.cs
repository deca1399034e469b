// Stands in for types of the debugger back end, its settings model and the suggestion engine that files without imports name (global namespace).
public partial class GDBDebugEngine
{
}

/// <summary>The logger that the language service hands to its parts.</summary>
public partial class ExtentProvider
{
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
