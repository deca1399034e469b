// Plain stand-in for the GDB debug engine's session side (VisualGDB): the session manager, the GDB session and its
// back end, and the requests and ids that the IDE's debugger integration passes to and from them.
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

namespace VisualGDB
{
	/// <summary>The base of the package's services that the engine calls back into.</summary>
	public abstract partial class PackageServiceBase
	{
	}

	/// <summary>The engine's global services as the package sees them.</summary>
	public partial interface IGlobalServices
	{
		SettingsHandle GetSettingsHandle();
		VisualGDBSettings GetSettings();
		bool IsAutomatedTestMode();
	}

	/// <summary>A handle on the settings store; held while the package runs.</summary>
	public partial class SettingsHandle
	{
	}

	/// <summary>Tracks the GDB sessions that the IDE's debugger runs; ActiveSession is the one being debugged.</summary>
	public partial class SessionManager
	{
		public SessionManager(object package, object core, object integration)
		{
		}

		public DebugSessionWrapper ActiveSession { get; set; }
	}

	public partial class DebugSessionWrapper
	{
		public GdbController Controller { get; set; }

		public bool IsMemoryViewOpened { get; set; }
	}

	/// <summary>Drives one GDB session.</summary>
	public partial class GdbController
	{
		/// <summary>A value that the engine uses instead of its own while the debugger resumes.</summary>
		public string OverrideValue { get; set; }

		public GdbBackend Backend { get; set; }

		public object MemoryAccessor { get; set; }

		public GdbBackend GetBackend() => Backend;

		public object GetMemoryAccessor() => MemoryAccessor;
	}

	/// <summary>The GDB process behind a session.</summary>
	public partial class GdbBackend
	{
		public partial class BackendStatus
		{
			public object ActiveTarget;
		}

		public BackendStatus Status { get; } = new BackendStatus();

		public int SuspendCount { get; private set; }

		public bool ExceptionsDisabledWhenLeaving { get; private set; }

		public BackendStatus GetStatus() => Status;

		/// <summary>Halts the target until the returned object is disposed.</summary>
		public IDisposable SuspendTarget()
		{
			SuspendCount++;
			return new DisposableAction(() => SuspendCount--);
		}

		public void DisableAllExceptionsWhenLeaving() => ExceptionsDisabledWhenLeaving = true;
	}

	public partial class GDBSessionLaunchOptions
	{
	}

	public partial struct FrameAndThreadIDs
	{
		public int FrameID;
		public int ThreadID;
	}

	public enum BreakpointKind
	{
		SourceLine,
		Function,
	}

	public partial class BreakpointRequest
	{
		public BreakpointKind Kind;
		public string FileName;
		/// <summary>0-based.</summary>
		public int LineNumber;
		public string FunctionName;
	}

	public partial struct AddressRange
	{
	}

	/// <summary>A code context of the debug engine for an address of a session.</summary>
	public partial class VsExpressionCodeContext
	{
		public VsExpressionCodeContext(DebugSessionWrapper session, ulong address, string function, string file, AddressRange range)
		{
		}
	}

	public enum GDBServerBreakMode
	{
		Default,
	}

	public partial class DeviceTerminalSettings
	{
	}

	/// <summary>The settings of a terminal that shows a device's diagnostic output.</summary>
	public partial class VsDiagnosticLaunchSink
	{
		public VsDiagnosticLaunchSink(DeviceTerminalSettings terminal, VisualGDBProjectSettings2 project, string compilerRootDirectory, GDBServerBreakMode breakMode)
		{
		}
	}

	public partial class XsctSession
	{
	}

	public enum ScalarVariableType
	{
		Default,
	}

	public enum OutputTarget
	{
		Launcher,
		Program,
	}

	public enum OutputPaneType
	{
		AdvancedProjectOutput,
		CustomActionOutput,
	}

	public enum ToolWindowKind
	{
		MemoryExplorer,
		StopWatch,
		CoverageReportViewer,
		LiveTracing,
		LiveWatch,
		Disassembly,
		CodeExplorer,
		SmartTerminal,
	}

	public enum OptionsPageType
	{
		CodeNavigation,
		BuildLog,
		Iot,
	}

	/// <summary>A pane of the IDE's Output window, held open until disposed.</summary>
	public partial interface IOutputPane : IDisposable
	{
		void ActivateOnUiThread();
		void WriteLine(string text);
	}

	public partial interface IDisassemblyWindow
	{
		void Show2();
		void ShowAddress(ulong address);
	}

	/// <summary>A wait dialog's progress, ended when disposed.</summary>
	public partial interface ProgressContext : IDisposable
	{
		void UpdateProgress(string caption, string message, double progress);
	}

	public partial interface IProgressCallbackProvider
	{
	}

	public partial interface IValueWindow
	{
	}

	public partial class ValueWindowRequest
	{
	}

	public partial interface IMemoryView
	{
	}

	public partial interface ICompletionCache
	{
	}

	/// <summary>The completion cache that the engine shares with the package.</summary>
	public partial class CompletionCacheImpl : ICompletionCache
	{
	}

	public partial interface ISettingsProvider
	{
	}

	public partial class SettingsProviderFactory
	{
		public static SettingsProviderFactory Instance { get; } = new SettingsProviderFactory();

		public ISettingsProvider Create() => new SettingsProvider();

		partial class SettingsProvider : ISettingsProvider
		{
		}
	}

	public partial interface IFontsAndColorsReader
	{
	}

	public partial class RemoteHostSettings
	{
	}

	/// <summary>A command for the smart terminal.</summary>
	public abstract partial class TerminalCommand
	{
		public partial class ChangeDirectory : TerminalCommand
		{
			public string Path;
		}

		public partial class StartProcess : TerminalCommand
		{
			public string ExecutablePath;
			public string Arguments;

			public string GetCommandLine() => string.IsNullOrEmpty(Arguments) ? ExecutablePath : ExecutablePath + " " + Arguments;
		}
	}

	public static partial class RemotePathHelper
	{
		/// <summary>The path as the remote host sees it; with no remote host it is unchanged.</summary>
		public static string Translate(RemoteHostSettings host, string path) => path;
	}
}

namespace VisualGDB.AutoTests
{
	/// <summary>Plain stand-in for the server that lets the automated tests drive the IDE; it serves nothing here.</summary>
	public static partial class RemoteControlServer
	{
		public static void Initialize(object package)
		{
		}
	}
}

namespace VisualGDB
{
	/// <summary>The GDB debug engine and port supplier that the IDE's debugger hands GDB launches to.</summary>
	public partial class GDBDebugEngine
	{
		public static readonly Guid EngineId = new Guid("6E3A1A2F-5C27-4B53-9E0D-5D2E2B7C0A11");
	}

	public partial class GDBPortSupplier
	{
		public static readonly Guid PortSupplierId = new Guid("6E3A1A2F-5C27-4B53-9E0D-5D2E2B7C0A12");
	}
}

/// <summary>Plain stand-in for the IDE-side host of the automated tests, which the package starts in automated-test mode.</summary>
public partial class UnitTests
{
}
