// Plain stand-ins for the GUI libraries' tool-window controls and models (WPF controls in the real libraries) that the
// debugger integration feeds: live/visual/real-time watch, memory explorer, coverage, terminals, symbol results and
// the GDB and XSCT session windows. They record what they are given.
using System;
using System.Collections.Generic;
using VisualGDB;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	public enum LiveWatchActivationReason { Automatic }
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	public partial class LiveWatchToolControl
	{
		public partial class ControllerImpl
		{
			public readonly List<string> Variables = new List<string>();

			public void AddLiveVariable(string projectName, string variableName, ulong address, ScalarVariableType type) => Variables.Add(variableName);
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();
	}
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	public enum VisualWatchActivationReason { Automatic }

	public partial class VisualWatchToolControl
	{
		public partial class ControllerImpl
		{
			public readonly List<string> Watches = new List<string>();

			public void AddVisualWatch(string header, int lifeTimeMs, ScalarVariableType type) => Watches.Add(header);
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();
	}
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
	public enum RealTimeWatchActivationReason { Automatic }
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	public partial class RealtimeWatchRequest
	{
	}

	public partial class RealTimeWatchToolControl
	{
		public readonly List<RealtimeWatchRequest> Watches = new List<RealtimeWatchRequest>();

		public void AddExplicitWatch(RealtimeWatchRequest request) => Watches.Add(request);
	}
}

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public partial class MemoryExplorerToolControl
	{
		public object Controller { get; set; }
	}

	public partial class ChronometerToolControl
	{
	}

	public partial class LiveTracingToolControl
	{
	}

	public partial class CoverageReportsToolControl
	{
		public partial class ControllerImpl
		{
			public string ActiveReport;

			public void CloseActiveReport() => ActiveReport = null;
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public void ShowReport(string fullPath, string displayName) => Controller.ActiveReport = fullPath;
	}

	public partial class AdvancedMemoryToolControl : IMemoryView
	{
		public readonly Dictionary<int, object> Accessors = new Dictionary<int, object>();

		public void AttachMemoryAccessor(int resourceId, object accessor) => Accessors[resourceId] = accessor;
	}
}

namespace VisualGDB.VSPackage
{
	public partial class AdvancedMemoryToolWindow
	{
	}
}

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public partial class CodeExplorerToolControl
	{
	}
}

namespace VisualGDB.GUI.Portable.Debugging
{
	public enum GDBSessionActivationReason { SessionStarted }

	public partial class GDBSessionToolControl
	{
		public partial class ModelImpl
		{
			public IProgressCallbackProvider Progress { get; set; }
		}
	}
}

namespace VisualGDB.GUI.Portable.ToolWindows
{
	public partial class XSCTSessionToolControl
	{
		public partial class ControllerImpl
		{
			public XsctSession Session;

			public void AttachSession(XsctSession session) => Session = session;
		}
	}
}

namespace VisualGDB.Backend.AdvancedAnalysis
{
	/// <summary>Holds the namespace that the debugger integration imports.</summary>
	internal static partial class NamespaceAnchor { }
}

namespace VisualGDBExtensibility.LiveWatch
{
	internal static partial class NamespaceAnchor { }
}

namespace DravidorVsWpfGUI
{
	internal static partial class NamespaceAnchor { }
}

namespace DravidorDevTools.Commands
{
	internal static partial class NamespaceAnchor { }
}

public partial class SymbolNavigationRequest
{
}

public partial class SymbolSearchActivation
{
	public enum ActivationReason { Code }
}

namespace DravidorDevGUI.Search
{
	public partial class SymbolResultsToolWindow
	{
		public partial class ModelImpl
		{
			public readonly List<SymbolNavigationRequest> Operations = new List<SymbolNavigationRequest>();

			public void PresentOperation(SymbolNavigationRequest request, bool activate) => Operations.Add(request);
		}
	}
}

namespace DravidorDevTools.Terminal.LowLevel
{
	public partial class ModifiedEnvirionment
	{
	}

	/// <summary>A program that the smart terminal runs.</summary>
	public partial class ExecutableEntry
	{
		public ExecutableEntry(string commandLine, string executable, ModifiedEnvirionment environment)
		{
		}
	}
}

namespace DravidorDevGUI.Terminal
{
	using DravidorDevTools.Terminal.LowLevel;

	public partial class SmartTerminalToolWindow
	{
		public partial class ModelImpl
		{
			public string CurrentDirectory { get; set; }

			public readonly List<ExecutableEntry> Started = new List<ExecutableEntry>();

			public void StartCommand(ExecutableEntry entry) => Started.Add(entry);
		}
	}
}

namespace DravidorDevGUI.Terminal.LowLevel
{
	public enum RawTerminalActivationReason { Reconnect }

	public partial class LowLevelTerminalToolControl
	{
		public partial class ModelImpl
		{
			public VsDiagnosticLaunchSink Settings;

			public void Initialize(VsDiagnosticLaunchSink settings) => Settings = settings;

			public ControllerImpl InnerController { get; } = new ControllerImpl();
		}

		/// <summary>The connection of a terminal to a device's address.</summary>
		public partial class ControllerImpl
		{
			public string ConnectedAddress;
			string m_DisconnectedAddress;

			public bool Disconnect(string address)
			{
				if (ConnectedAddress == null || ConnectedAddress != address)
					return false;
				m_DisconnectedAddress = ConnectedAddress;
				ConnectedAddress = null;
				return true;
			}

			public void Reconnect(bool force, int delay)
			{
				if (m_DisconnectedAddress != null)
					ConnectedAddress = m_DisconnectedAddress;
			}
		}
	}
}
