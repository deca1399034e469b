using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.VSPackage;

/// <summary>
/// The package host's own parts that its two halves name and nothing declares: the registrations of the consoles, the
/// wiring of the tool windows, the watchers and the three Initialize steps that InitializeToolWindows ends with.
/// </summary>
internal partial class IdePackageHost
{
	/// <summary>The launch callbacks, held for as long as the launch patcher may call them.</summary>
	private static SessionState redirectHandler;

	private static WorkspaceState launchInfoHandler;

	private static IDisposable backgroundService;

	private IDisposable settingsWatcher;

	private CommandItem debugFlagCommand;

	/// <summary>Switches of the package that no settings page offers.</summary>
	internal class FeatureFlags
	{
		/// <summary>The program and gdbserver consoles are windows of their own rather than the combined console.</summary>
		public static bool SeparateConsoles;
	}

	/// <summary>A console window: the output control of a session stream under one show command.</summary>
	internal class ToolWindowRegistration<TWindow> : ToolWindowControl<ToolWindowHost<CombinedOutputToolControl.ControllerImpl>, TWindow, ConsoleActivationReason>
		where TWindow : ToolWindowFrame<ToolWindowHost<CombinedOutputToolControl.ControllerImpl>>
	{
		public ToolWindowRegistration(PackageServices services, IdePackageHost host, PackageCommandSet command, bool shownDuringInitialization)
			: base(services, host.m_Package, command, shownDuringInitialization)
		{
		}
	}

	/// <summary>What the ControlCreated handlers of the windows share: the host and the C/C++ language service.</summary>
	internal class ToolWindowWiringState
	{
		public IdePackageHost Host;

		public CppLanguageService.CppLanguageServiceObject LanguageService;

		/// <summary>The code engine's "find usages" popup goes to the symbol results window.</summary>
		public CppProjectEngine.CodeJumps.ICodeJumpsPopup CreateCodeJumpsPopup(CodeJumpsRequest request)
		{
			Host.findSymbolResultsWindow.Activate(SymbolSearchActivation.ActivationReason.Code);
			return null;
		}

		public void OnLanguageServiceEvent(object sender, LanguageServiceEventArgs e) => Host.cppEngineStatusWindow.InvokeIfOpen(c => { });

		public void ActivatePreprocessorLens() => Host.preprocessorLensWindow.Activate(ToolWindowActivationReason.Automatic);

		/// <summary>An entry goes to the build log window and to the AI engine's language provider (the last build's issues).</summary>
		public void OnBuildLogEntry(object sender, BuildLog.BuildLogEntry entry)
		{
			Host.advancedBuildLogWindow.InvokeIfOpen(c => { });
			Host.languageProvider?.OnBuildLogEntry(entry);
		}

		public void OnGdbSessionCreated(ToolWindowHost<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl> control) { }
		public void OnLogCatCreated(LogCatControl control) { }
		public void OnHardwareRegistersCreated(VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl control) { }
		public void OnRealTimeWatchCreated(VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl control) { }
		public void OnIntegrationTestsCreated(VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl control) { }
		public void OnChronometerCreated(VisualGDB.Add_In.Tool_Windows.WPF.ChronometerToolControl control) { }
		public void OnLiveTracingCreated(VisualGDB.Add_In.Tool_Windows.WPF.LiveTracingToolControl control) { }
		public void OnRawTerminalCreated(ToolWindowHost<DravidorDevGUI.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl> control) { }
		public void OnProfilerCreated(ProfilerControl control) { }
		public void OnLiveWatchCreated(VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl control) { }
		public void OnVisualWatchCreated(VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl control) { }
		public void OnSshChannelCreated(SshConsoleControl control) { }
		public void OnCombinedConsoleCreated(ToolWindowHost<CombinedOutputToolControl.ControllerImpl> control) { }
		public void OnPioDebuggerCreated(VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl control) { }
	}

	/// <summary>The extension a file list is filtered by.</summary>
	internal class FileSearchContext
	{
		public string Extension;

		public bool HasExtension(string fileName) => fileName != null && fileName.EndsWith(Extension ?? "", StringComparison.OrdinalIgnoreCase);
	}

	internal class FileNameSelector
	{
		public static readonly FileNameSelector Instance = new FileNameSelector();

		public static Func<VisualGDB.Interfaces.Plugins.IProjectFile, string> CachedNameSelector;

		public string GetFileName(VisualGDB.Interfaces.Plugins.IProjectFile file) => file.FullPath;
	}

	/// <summary>Follows the IDE's builds: a change of a project's active configuration reaches the startup-project handling.</summary>
	internal class BuildManagerWatcher : IVsUpdateSolutionEvents, IDisposable
	{
		readonly IVsSolutionBuildManager m_BuildManager;
		readonly IdePackageHost m_Host;
		uint m_Cookie;

		public BuildManagerWatcher(IVsSolutionBuildManager buildManager, IdePackageHost host)
		{
			m_BuildManager = buildManager;
			m_Host = host;
			buildManager.AdviseUpdateSolutionEvents(this, out m_Cookie);
		}

		public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
		{
			m_Host.RaiseOnHierarchyChanged(pIVsHierarchy);
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Begin(ref int pfCancelUpdate) => VSConstants.S_OK;
		public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand) => VSConstants.S_OK;
		public int UpdateSolution_StartUpdate(ref int pfCancelUpdate) => VSConstants.S_OK;
		public int UpdateSolution_Cancel() => VSConstants.S_OK;

		public void Dispose()
		{
			if (m_Cookie != 0)
				m_BuildManager.UnadviseUpdateSolutionEvents(m_Cookie);
			m_Cookie = 0;
		}
	}

	/// <summary>
	/// Passes the IDE's solution events on to the package's project-load monitor: the solution's opening and closing and
	/// added projects from the DTE, each project hierarchy's opening and closing from the solution's own events.
	/// </summary>
	internal class ProjectWatcher : IVsSolutionEvents, IDisposable
	{
		readonly SolutionEvents m_Events;
		readonly ProjectLoadMonitor m_Monitor;
		readonly IVsSolution m_Solution;
		uint m_Cookie;

		public ProjectWatcher(IdePackageHost host)
			: this(host.m_DTE.Events.SolutionEvents, host.m_Package.GetService<SVsSolution, IVsSolution>(), host.m_Package.ProjectLoadMonitor)
		{
		}

		public ProjectWatcher(SolutionEvents events, IVsSolution solution, ProjectLoadMonitor monitor)
		{
			m_Monitor = monitor;
			m_Events = events;
			m_Solution = solution;
			m_Events.Opened += m_Monitor.RaiseSolutionOpened;
			m_Events.AfterClosing += m_Monitor.RaiseSolutionClosed;
			m_Events.ProjectAdded += m_Monitor.RaiseProjectAdded;
			m_Solution.AdviseSolutionEvents(this, out m_Cookie);
		}

		public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
		{
			m_Monitor.RaiseHierarchyOpened(pHierarchy, fAdded != 0);
			return VSConstants.S_OK;
		}

		public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
		{
			m_Monitor.RaiseHierarchyClosing(pHierarchy, fRemoved != 0);
			return VSConstants.S_OK;
		}

		public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => VSConstants.S_OK;
		public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) => VSConstants.S_OK;
		public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => VSConstants.S_OK;
		public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) => VSConstants.S_OK;
		public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution) => VSConstants.S_OK;
		public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => VSConstants.S_OK;
		public int OnBeforeCloseSolution(object pUnkReserved) => VSConstants.S_OK;
		public int OnAfterCloseSolution(object pUnkReserved) => VSConstants.S_OK;

		public void Dispose()
		{
			m_Events.Opened -= m_Monitor.RaiseSolutionOpened;
			m_Events.AfterClosing -= m_Monitor.RaiseSolutionClosed;
			m_Events.ProjectAdded -= m_Monitor.RaiseProjectAdded;
			if (m_Cookie != 0)
				m_Solution.UnadviseSolutionEvents(m_Cookie);
			m_Cookie = 0;
		}
	}

	private void InitializeCommands(VisualGDBPackageCommon common)
	{
		common.CommandManager.Initialize();
		common.CommandManager.AddSolutionMenuCommand();
	}

	/// <summary>The editor's parts read the editor's fonts and colours through the package.</summary>
	private void InitializeEditorServices(VisualGDBPackageCommon common)
	{
		common.FontsAndColorsReader = common;
	}

	private void InitializeDebuggerServices(VisualGDBPackageCommon common)
	{
		Instance = this;
	}
}

/// <summary>The package's console windows, each registered under its own show command.</summary>
internal static class ConsoleWindows
{
	public static IdePackageHost.ToolWindowRegistration<ProgramConsoleToolWindow> ProgramConsole;

	public static IdePackageHost.ToolWindowRegistration<GDBServerConsoleToolWindow> GdbServerConsole;

	public static IdePackageHost.ToolWindowRegistration<VirtualGDBOutputToolWindow> VirtualGdbOutput;

	public static void RegisterAll(List<RegisteredItem> items)
	{
		items.Add(ProgramConsole);
		items.Add(GdbServerConsole);
		items.Add(VirtualGdbOutput);
	}
}

/// <summary>Values the package computes once a process.</summary>
internal class PackageGlobals
{
	public static readonly PackageGlobals Current = new PackageGlobals();

	public string VisualGdbDirectory;
}

/// <summary>The IDE as the AI engine sees it: the DTE, the package and the shell's command helper.</summary>
internal class ShellHost : IGenericIDEWithGUI
{
	public readonly DTE Dte;
	public readonly VisualGDBPackageCommon Package;
	public readonly hm3 Commands;

	public ShellHost(DTE dte, VisualGDBPackageCommon package, hm3 commands)
	{
		Dte = dte;
		Package = package;
		Commands = commands;
	}
}

/// <summary>Builds the launch options of a project for the GDB engine (the default debugger setup; no project: none).</summary>
internal static class LaunchOptionsFactory
{
	public static GDBSessionLaunchOptions Create(IdePackageHost host, Project project, string debuggerSetupName) => project == null ? new GDBSessionLaunchOptions() : DebugLaunchHelper.CreateLaunchOptions(host, project, debuggerSetupName);
}

/// <summary>The UI context that is active while the startup project is one the extension builds.</summary>
[Guid("3a1f8c55-2b9e-4b8e-9f0c-6a7d1e2c4b10")]
internal class DebugUiContextGuid
{
}

/// <summary>The UI context that is active while the startup project has make rules (embedded or Linux).</summary>
[Guid("3a1f8c55-2b9e-4b8e-9f0c-6a7d1e2c4b11")]
internal class BuildUiContextGuid
{
}

/// <summary>The back end's global services as the package hands them to the host: the settings store.</summary>
internal class GlobalServices : sx3
{
	readonly SettingsHandle m_Handle = new SettingsHandle();

	public SettingsHandle GetSettingsHandle() => m_Handle;

	public VisualGDBSettings GetSettings() => PopupServices.Preferences.Get();

	public bool IsAutomatedTestMode() => PopupServices.p2.g_2();
}

/// <summary>Builds the project in the background as the editor saves; created when the setting enables it.</summary>
internal class InlineBuilder : IDisposable
{
	public void Dispose()
	{
	}
}

/// <summary>The debugger's commands that the host keeps (their command IDs come with the debugger's menus).</summary>
internal class AddLiveVariableCmd
{
}

internal class AddVisualWatch
{
}

internal class StepOverInterrupts
{
}

internal class RestartEmbeddedDevice
{
}
