// Plain stand-ins for the GUI libraries' tool-window controls (WPF and WinForms controls in the real libraries) that the
// package registers and does not call into, with the reasons their windows are shown for.
public enum ToolWindowActivationReason { Automatic }

public partial class LogCatControl { }

public partial class AndroidFileControl { }

public partial class ProfilerControl { }

public partial class SshConsoleControl { }

namespace VisualGDB.Add_In
{
    public enum SSHConsoleActivationReason { Automatic }
}

namespace VisualGDB.Add_In.Tool_Windows
{
    public enum ProfilerActivationReason { Automatic }
}

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    public enum MemoryExplorerActivationReason { Automatic }
    public enum ChronometerActivationReason { Automatic }
    public enum CodeCoverageActivationReason { Automatic }
    public enum CMakeDebuggerActivationReason { Automatic }
    public enum ProjectReportsActivationReason { Automatic }

    public partial class DiagnosticsToolControl { }
    public partial class CMakeDebugToolControl { }
    public partial class ProjectReportsToolControl { }
    public partial class AdvancedBuildLogToolControl { }
    public partial class ClangIntellISenseDiagnosticsToolControl { }
}

namespace VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters
{
    public enum HardwareRegistersActivationReason { Automatic }

    public partial class HardwareRegistersToolControl { }
}

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
    public enum CodeExplorerActivationReason { Automatic }

    public partial class CodeExplorerDetailsToolControl { }
}

namespace VisualGDB.GUI.Portable.Analysis
{
    public enum HardwareTracingActivationReason { Automatic }
}

namespace VisualGDB.WPF.IntegrationTests
{
    public enum IntegrationTestActivationReason { Automatic }

    public partial class IntegrationTestStatusToolControl { }
}

namespace VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO
{
    public enum PIODebuggerActivationReason { Automatic }

    public partial class PIODebuggerToolControl { }
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
    public enum SoftwareTracingActivationReason { Automatic }

    public partial class TracePointsToolControl { }
    public partial class TraceDataToolControl { }
}
