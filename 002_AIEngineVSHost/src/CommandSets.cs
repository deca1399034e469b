using System;
using System.Runtime.InteropServices;

/// <summary>
/// The package's main command set: each value is a command ID under the enum's GUID. A dynamic
/// list owns every ID from its value up to the next listed value.
/// </summary>
[Guid("e7fab2cd-f7b9-4aac-b803-0f450faaa0ac")]
public enum PackageCommandSet
{
    ShowProgramConsole = 0x100,
    ShowGdbServerConsole,
    ShowVirtualGdbOutput,
    ShowCombinedConsole,
    ShowGdbSession,
    ShowHardwareRegisters,
    ShowRawTerminal,
    ShowMemoryExplorer,
    ShowProfiler,
    ShowRealTimeWatch,
    ShowIntegrationTests,
    ShowChronometer,
    ShowCodeCoverage,
    ShowLiveTracing,
    ShowCMakeDebugger,
    ShowXsctSession,
    ShowPioDebugger,
    ShowProfilingReports,
    ShowLiveWatch,
    ShowVisualWatch,
    ShowAdvancedBuildLog,
    ShowCodeExplorer,
    ShowSshConsole,
    ShowTracepoints,
    ShowSmartTerminal,
    ShowAiSession,
    ShowAiContext,
    ShowAiDiagnostics,
    CustomShortcutList = 0x1028,
    SolutionMenu = 0x1048,
}

/// <summary>
/// The tool bar's command set: the debugger-setup combo box, its item list and its run button.
/// </summary>
[Guid("db1a6947-46aa-47e1-8417-1912c2231805")]
public enum ToolCommandSet
{
    DebuggerSetupCombo = 0x100,
    DebuggerSetupComboList,
    DebuggerSetupRun,
}

/// <summary>
/// The GUID of the command set whose IDs are listed in CommandSetKind.
/// </summary>
internal static class CommandSetGuids
{
    public static readonly Guid ProjectCommands = new Guid("d36b0f96-21e1-49f0-b6d6-b943ca5417dd");
}
