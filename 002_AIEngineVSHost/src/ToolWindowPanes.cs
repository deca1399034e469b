/*
 * Registers the package's tool windows with the IDE and defines one pane class for each. Every
 * ProvideToolWindow attribute on the partial package class names a pane type, and Transient keeps
 * the IDE from reopening that window when it next starts. Each pane carries a fixed GUID, derives
 * from ToolWindowFrame over its content type, and only sets the tab caption in its constructor.
 * The content type is either a control used directly or a model or controller type wrapped in
 * ToolWindowHost; adding a window needs both a pane class and its attribute line.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
	/// <summary>The tool windows the IDE creates for the package, each with the pane class that hosts its control.</summary>
	[ProvideToolWindow(typeof(VirtualGDBOutputToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(GDBServerConsoleToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(ProgramConsoleToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CombinedConsoleToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(GDBSessionToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(DiagnosticsToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(EmbeddedRegistersToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(LogCatToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(AndroidFileManagerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(RawTerminalToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(MemoryExplorerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(ProfilerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(RealTimeWatchToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(EmbeddedIntegrationTestToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(ChronometerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CodeCoverageToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(LiveTracingToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CMakeDebuggerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(XSCTSessionToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(PIODebuggerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(ProfilingReportsToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(LiveWatchToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(VisualWatchToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(AdvancedBuildLogToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CodeExplorerToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CodeExplorerDetailsToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(SSHChannelToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(CppEngineStatusToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(FindSymbolResultsToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(PreprocessorLensToolWindow), Transient = true)]
	[ProvideToolWindow(typeof(TracepointListWindow), Transient = true)]
	[ProvideToolWindow(typeof(TraceDataWindow), Transient = true)]
	[ProvideToolWindow(typeof(SmartTerminalToolWindowObject), Transient = true)]
	[ProvideToolWindow(typeof(AISessionToolWindowObject), Transient = true)]
	[ProvideToolWindow(typeof(AIContextToolWindowObject), Transient = true)]
	[ProvideToolWindow(typeof(AIDiagnosticsToolWindowObject), Transient = true)]
	public partial class VisualGDBPackageCommon
	{
	}

	/// <summary>
	/// The GUID is how the IDE tells this window class apart from every other, so it must be unique
	/// and must stay the same once the window has been registered.
	/// </summary>
	[Guid("c94c55c7-39ce-5a17-aaeb-cce444f2b88c")]
	public class VirtualGDBOutputToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>>
	{
		/// <summary>
		/// The caption is set here, before the IDE shows the frame, and is the title the user sees
		/// on the tab.
		/// </summary>
		public VirtualGDBOutputToolWindow()
		{
			Caption = "Virtual GDB Output";
		}
	}

	/// <summary>
	/// Shares its content type with the Virtual GDB Output window; the two differ only by GUID and
	/// caption, so they open as separate windows holding the same kind of control.
	/// </summary>
	[Guid("ba907172-a7c9-5756-a0c8-c74748cbffd2")]
	public class GDBServerConsoleToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>>
	{
		public GDBServerConsoleToolWindow()
		{
			Caption = "GDB Server Console";
		}
	}

	/// <summary>
	/// Another window over the same combined-output controller, told apart from the others only by
	/// its GUID and caption.
	/// </summary>
	[Guid("5621f8cb-cc6f-58b4-8751-af7de147f70e")]
	public class ProgramConsoleToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>>
	{
		public ProgramConsoleToolWindow()
		{
			Caption = "Program Console";
		}
	}

	/// <summary>
	/// The fourth pane over the combined-output controller.
	/// </summary>
	[Guid("ad618a72-7319-5b56-bf80-95e9c60c4267")]
	public class CombinedConsoleToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>>
	{
		public CombinedConsoleToolWindow()
		{
			Caption = "Combined Console";
		}
	}

	/// <summary>
	/// Hosts a ModelImpl through ToolWindowHost rather than a ControllerImpl.
	/// </summary>
	[Guid("b6172ad6-2a66-524b-aae8-a68a7831ccd3")]
	public class GDBSessionToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>>
	{
		public GDBSessionToolWindow()
		{
			Caption = "GDB Session";
		}
	}

	/// <summary>
	/// The control type is given to ToolWindowFrame directly, without the ToolWindowHost wrapper
	/// used by the panes above.
	/// </summary>
	[Guid("96fba2b6-d6fb-5ada-ae66-17a8cad13410")]
	public class DiagnosticsToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.DiagnosticsToolControl>
	{
		public DiagnosticsToolWindow()
		{
			Caption = "Diagnostics";
		}
	}

	[Guid("97723616-f00f-5b8f-a895-9d623a90fd91")]
	public class EmbeddedRegistersToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl>
	{
		public EmbeddedRegistersToolWindow()
		{
			Caption = "Embedded Registers";
		}
	}

	/// <summary>
	/// The content types here and in the next pane are named without a namespace, so they must be
	/// visible through this file's namespace or its using directives.
	/// </summary>
	[Guid("675bcc0a-e7bc-53c9-a46c-b992589ee68d")]
	public class LogCatToolWindow : ToolWindowFrame<LogCatControl>
	{
		public LogCatToolWindow()
		{
			Caption = "LogCat";
		}
	}

	[Guid("0c43c563-9775-5d39-abcf-49f46ac5a030")]
	public class AndroidFileManagerToolWindow : ToolWindowFrame<AndroidFileControl>
	{
		public AndroidFileManagerToolWindow()
		{
			Caption = "Android File Manager";
		}
	}

	/// <summary>
	/// Wraps a ModelImpl from the DravidorDevGUI terminal types in ToolWindowHost.
	/// </summary>
	[Guid("4f13b0a2-7b84-52e9-9f75-f72a9469c2ab")]
	public class RawTerminalToolWindow : ToolWindowFrame<ToolWindowHost<DravidorDevGUI.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl>>
	{
		public RawTerminalToolWindow()
		{
			Caption = "Raw Terminal";
		}
	}

	[Guid("59f4a80a-c834-5c39-85a2-9a09b9d72aac")]
	public class MemoryExplorerToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.MemoryExplorerToolControl>
	{
		public MemoryExplorerToolWindow()
		{
			Caption = "Memory Explorer";
		}
	}

	[Guid("7d828856-de3a-5204-9adf-bb59f0477255")]
	public class ProfilerToolWindow : ToolWindowFrame<ProfilerControl>
	{
		public ProfilerToolWindow()
		{
			Caption = "Profiler";
		}
	}

	[Guid("e359efe7-2b4e-5a0b-bfbe-31b493ea0980")]
	public class RealTimeWatchToolWindow : ToolWindowFrame<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl>
	{
		public RealTimeWatchToolWindow()
		{
			Caption = "Real Time Watch";
		}
	}

	[Guid("e7062a0d-35a9-5d23-bf0e-01fe941a6a50")]
	public class EmbeddedIntegrationTestToolWindow : ToolWindowFrame<VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl>
	{
		public EmbeddedIntegrationTestToolWindow()
		{
			Caption = "Embedded Integration Test";
		}
	}

	[Guid("3e55bb6c-5523-5811-8ac3-9a93e8ef5754")]
	public class ChronometerToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.ChronometerToolControl>
	{
		public ChronometerToolWindow()
		{
			Caption = "Chronometer";
		}
	}

	[Guid("683a3bca-d881-5aee-a71d-dca83c7035b7")]
	public class CodeCoverageToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.CoverageReportsToolControl>
	{
		public CodeCoverageToolWindow()
		{
			Caption = "Code Coverage";
		}
	}

	[Guid("a474405d-7eb6-5cb7-96f2-6233f69dd8d3")]
	public class LiveTracingToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.LiveTracingToolControl>
	{
		public LiveTracingToolWindow()
		{
			Caption = "Live Tracing";
		}
	}

	[Guid("d4e11790-f808-58fc-933c-99cca40cb283")]
	public class CMakeDebuggerToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebugToolControl>
	{
		public CMakeDebuggerToolWindow()
		{
			Caption = "CMake Debugger";
		}
	}

	/// <summary>
	/// Like the combined-output panes, it wraps a ControllerImpl in ToolWindowHost.
	/// </summary>
	[Guid("ae9eab80-ef57-5e6b-af4a-8edb44d75caf")]
	public class XSCTSessionToolWindow : ToolWindowFrame<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl>>
	{
		public XSCTSessionToolWindow()
		{
			Caption = "XSCT Session";
		}
	}

	/// <summary>
	/// Its control comes from the RaspberryPi integration namespace, unlike the Add_In and GUI
	/// controls around it.
	/// </summary>
	[Guid("ccd9bc01-859c-5eba-a95d-5ee71bf1d35e")]
	public class PIODebuggerToolWindow : ToolWindowFrame<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl>
	{
		public PIODebuggerToolWindow()
		{
			Caption = "PIO Debugger";
		}
	}

	[Guid("1b61976b-9656-565e-95ee-e3ce359a73c9")]
	public class ProfilingReportsToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.ProjectReportsToolControl>
	{
		public ProfilingReportsToolWindow()
		{
			Caption = "Profiling Reports";
		}
	}

	[Guid("ef22a620-1da4-5659-a092-1726309af3aa")]
	public class LiveWatchToolWindow : ToolWindowFrame<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl>
	{
		public LiveWatchToolWindow()
		{
			Caption = "Live Watch";
		}
	}

	[Guid("2676f74a-0e4f-556c-a360-f75271967b5f")]
	public class VisualWatchToolWindow : ToolWindowFrame<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl>
	{
		public VisualWatchToolWindow()
		{
			Caption = "Visual Watch";
		}
	}

	[Guid("bc0e80a9-96e7-5975-bef3-4d56c5eabb96")]
	public class AdvancedBuildLogToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.AdvancedBuildLogToolControl>
	{
		public AdvancedBuildLogToolWindow()
		{
			Caption = "Advanced Build Log";
		}
	}

	[Guid("492733c3-f648-53af-ae25-8b4d390e4cc6")]
	public class CodeExplorerToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl>
	{
		public CodeExplorerToolWindow()
		{
			Caption = "Code Explorer";
		}
	}

	[Guid("e7b6d9bc-8804-5995-b966-299863849b31")]
	public class CodeExplorerDetailsToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl>
	{
		public CodeExplorerDetailsToolWindow()
		{
			Caption = "Code Explorer Details";
		}
	}

	[Guid("2bfb522e-1a22-51f5-ac85-ba2c0c8af5e1")]
	public class SSHChannelToolWindow : ToolWindowFrame<SshConsoleControl>
	{
		public SSHChannelToolWindow()
		{
			Caption = "SSH Channel";
		}
	}

	/// <summary>
	/// The caption, not the hosted control's name, is what appears on the tab, so the two need not
	/// match.
	/// </summary>
	[Guid("742d282e-c6d3-5241-850c-b33a544e4723")]
	public class CppEngineStatusToolWindow : ToolWindowFrame<VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl>
	{
		public CppEngineStatusToolWindow()
		{
			Caption = "C++ Engine Status";
		}
	}

	/// <summary>
	/// Wraps a ModelImpl from the DravidorDevGUI search types in ToolWindowHost.
	/// </summary>
	[Guid("e0ab4b3b-b32d-503f-ac66-14c5571e41ee")]
	public class FindSymbolResultsToolWindow : ToolWindowFrame<ToolWindowHost<DravidorDevGUI.Search.SymbolResultsToolWindow.ModelImpl>>
	{
		public FindSymbolResultsToolWindow()
		{
			Caption = "Find Symbol Results";
		}
	}

	[Guid("2dc60fce-d606-546d-a71f-e25c6afccea3")]
	public class PreprocessorLensToolWindow : ToolWindowFrame<PreprocessorLensControl2>
	{
		public PreprocessorLensToolWindow()
		{
			Caption = "Preprocessor Lens";
		}
	}

	/// <summary>
	/// This class and the next lack the ToolWindow suffix, so their names must be used as written
	/// in the attributes.
	/// </summary>
	[Guid("93672305-a29c-5c05-aad0-c72e58ffee6f")]
	public class TracepointListWindow : ToolWindowFrame<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TracePointsToolControl>
	{
		public TracepointListWindow()
		{
			Caption = "Tracepoint List";
		}
	}

	[Guid("772527b4-f816-53a6-bc1c-c6aa95e8db6a")]
	public class TraceDataWindow : ToolWindowFrame<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataToolControl>
	{
		public TraceDataWindow()
		{
			Caption = "Trace Data";
		}
	}

	/// <summary>
	/// The class name ends in Object, and the attribute at the top must use that exact name.
	/// </summary>
	[Guid("8cb157dd-5de7-5e9f-9e9f-305a9a2572ee")]
	public class SmartTerminalToolWindowObject : ToolWindowFrame<ToolWindowHost<DravidorDevGUI.Terminal.SmartTerminalToolWindow.ModelImpl>>
	{
		public SmartTerminalToolWindowObject()
		{
			Caption = "Smart Terminal";
		}
	}

	[Guid("9f3db3fd-9486-55e7-aad0-1cb4c6b3ad1c")]
	public class AISessionToolWindowObject : ToolWindowFrame<ToolWindowHost<DravidorAICodingEngine.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl>>
	{
		public AISessionToolWindowObject()
		{
			Caption = "AI Session";
		}
	}

	[Guid("a5c3e717-2e16-566f-9721-f669f18620da")]
	public class AIContextToolWindowObject : ToolWindowFrame<ToolWindowHost<DravidorAICodingEngine.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl>>
	{
		public AIContextToolWindowObject()
		{
			Caption = "AI Context";
		}
	}

	/// <summary>
	/// The only pane whose hosted type is a ViewModel rather than a ModelImpl or ControllerImpl.
	/// </summary>
	[Guid("e8fc193e-ee92-562c-9a06-fd0a6385d795")]
	public class AIDiagnosticsToolWindowObject : ToolWindowFrame<ToolWindowHost<DravidorAICodingEngine.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel>>
	{
		public AIDiagnosticsToolWindowObject()
		{
			Caption = "AI Diagnostics";
		}
	}
}
