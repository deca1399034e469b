/*
 * Connects the extension's debugger, editor and tool-window services to the Visual Studio
 * automation object (DTE) and shell interfaces. The constructor subscribes to DTE debugger events,
 * which keep IsInBreakMode current and raise BreakModeEntered and RunModeEntered. It also creates
 * the output panes and builds the session manager and the source bar manager. Text sent to a pane
 * is appended to a locked buffer in OutputPaneWriter, and a 300 ms dispatcher timer writes it out,
 * so any thread can print. Most public members forward to m_Core's DTE object or its tool-window
 * hosts, while nested classes wrap shell objects behind the interfaces callers use. Dispose
 * removes the event handlers, stops the timer and releases the source bar manager.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF;
using DravidorDevGUI.Terminal.LowLevel;
using DravidorDevTools.Commands;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Terminal.LowLevel;
using DravidorVsWpfGUI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.VSPackage;
using VisualGDBExtensibility.LiveWatch;
using SymbolResultsModel = DravidorDevGUI.Search.SymbolResultsToolWindow.ModelImpl;
using SmartTerminalModel = DravidorDevGUI.Terminal.SmartTerminalToolWindow.ModelImpl;
using LowLevelTerminalModel = DravidorDevGUI.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl;
using XsctSessionController = VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl;

/// <summary>
/// If DTE cannot supply its DebuggerEvents object, construction stops the flush timer and throws
/// OperationCanceledException, so no half-built instance keeps flushing panes.
/// </summary>
internal class DebuggerIntegration : PackageServiceBase, IDisposable
{
	private readonly IdePackageHost m_Core;
	private readonly VisualGDBPackageCommon m_Package;
	private readonly IVsStatusbar m_Statusbar;
	private readonly SettingsHandle m_SettingsHandle;
	private readonly global::UnitTests m_UnitTests;

	/// <summary>
	/// Kept in a field so that Dispose removes the handlers from the same events object the
	/// constructor subscribed to.
	/// </summary>
	internal readonly DebuggerEvents debuggerEvents;
	/// <summary>
	/// Each writer is null when its setting is off or when the output window returns no pane for
	/// its GUID, which is why every use goes through the null-conditional operator.
	/// </summary>
	private readonly OutputPaneWriter advancedProjectOutputPane, launcherOutputPane, programOutputPane, customActionOutputPane;
	/// <summary>
	/// Fixed pane identifiers, so that CreatePane and the later GetPane lookup in
	/// GetOutputPaneWrapper address the same pane.
	/// </summary>
	private const string m_LauncherPaneGuid = "6F356DF9-4E17-4144-BAF6-55B79A50F117";
	private const string m_ProgramOutputPaneGuid = "E71A099F-655D-41AB-B052-7B7030935CFA";
	private const string m_CustomActionOutputPaneGuid = "946793FC-9735-4CCB-BE80-8D979DFB9BB3";
	private const string m_AdvancedProjectOutputPaneID = "52A2C266-5D62-4F14-88E9-6D135A54812E";

	/// <summary>
	/// Shell frame-close flags that CloseDocument picks from its nullable saveChanges argument.
	/// </summary>
	private const uint FrameCloseDiscardChanges = (uint)__FRAMECLOSE.FRAMECLOSE_NoSave;
	private const uint FrameCloseSaveChanges = (uint)__FRAMECLOSE.FRAMECLOSE_SaveIfDirty;
	private const uint FrameClosePrompt = (uint)__FRAMECLOSE.FRAMECLOSE_PromptSave;
	/// <summary>
	/// State value passed to SetNewDocumentState when OpenDocument is asked for a temporary tab.
	/// </summary>
	private const uint NewDocumentStateProvisional = 1;

	public readonly SessionManager sessionManager;
	private readonly ISolutionHost m_SolutionHost;
	/// <summary>
	/// Cache for the CodeAnnotationManager getter; once a lookup succeeds it is not repeated.
	/// </summary>
	private CodeAnnotationManager m_AnnotationManager;
	/// <summary>
	/// Latched after a lookup times out, so later reads make a single attempt instead of waiting
	/// another 500 ms.
	/// </summary>
	private bool m_AnnotationManagerLookupFailed;
	private DispatcherTimer m_FlushTimer;
	private SourceBarManager m_SourceBarManager;
	/// <summary>
	/// Cookie passed by reference to IVsStatusbar.Progress, which keeps it across calls so one
	/// progress bar is updated and then cleared.
	/// </summary>
	private uint progress;

	public bool IsMainThread => m_Package.IsThisMainThread;

	public ISolutionHost SolutionHost => m_SolutionHost;

	/// <summary>
	/// Resolves the manager through the MEF component model and retries until it appears or 500 ms
	/// pass. Lookup exceptions are logged, not thrown. The result is null when the lookup gives up,
	/// so callers must handle a missing manager.
	/// </summary>
	public CodeAnnotationManager CodeAnnotationManager
	{
		get
		{
			var timestamp = new ActivityTimestamp();
			while (m_AnnotationManager == null)
			{
				try
				{
					var manager = m_Package.GetService<SComponentModel, IComponentModel>().GetService<CodeAnnotationManager>();
					if (manager != null)
						m_AnnotationManager = manager;
					else
						Diagnostics2.Default2.Log("Could not locate the code annotation manager without any error");
				}
				catch (Exception x)
				{
					Diagnostics2.Default2.LogException(x, "failed to locate the code annotation manager");
				}

				if (m_AnnotationManager != null)
					break;

				// Suppose the first read fails three times over 520 ms: the flag is set and null
				// is returned. A later read fails once, sees the flag and stops after that single
				// try.
				if (timestamp.GetElapsedMilliseconds() > 500 || m_AnnotationManagerLookupFailed)
				{
					m_AnnotationManagerLookupFailed = true;
					break;
				}

				Diagnostics2.Default2.Log("Retrying annotation manager lookup...");
				// Pumps pending window messages between attempts, so the calling UI thread is not
				// frozen while it waits.
				System.Windows.Forms.Application.DoEvents();
			}

			return m_AnnotationManager;
		}
	}

	/// <summary>
	/// Only two pane types map to writers. Any other type yields null, which GetOutputPane turns
	/// into an ArgumentException.
	/// </summary>
	private OutputPaneWriter GetOutputPaneForType(OutputPaneType paneType)
	{
		switch (paneType)
		{
			case OutputPaneType.AdvancedProjectOutput:
				return advancedProjectOutputPane;
			case OutputPaneType.CustomActionOutput:
				return customActionOutputPane;
			default:
				return null;
		}
	}

	public ISourceBar SourceBar => m_SourceBarManager;

	/// <summary>
	/// Every writer created by GetOutputPaneWrapper is added here, and FlushOutputPanes flushes
	/// this list on each timer tick.
	/// </summary>
	List<OutputPaneWriter> outputPanes = new List<OutputPaneWriter>();
	private readonly ICompletionCache m_CompletionCache = new CompletionCacheImpl();

	/// <summary>
	/// The order matters: the flush timer starts before the DebuggerEvents query so the failure
	/// path can stop it, and the session manager is built last because it receives this partly
	/// built instance. The ModelessModeController is not stored; the handlers it adds to the GUI
	/// service keep it alive.
	/// </summary>
	public DebuggerIntegration(VisualGDBPackageCommon package, IdePackageHost core, IGlobalServices services)
	{
		m_Core = core;
		m_Package = package;
		m_Statusbar = package.GetService<SVsStatusbar, IVsStatusbar>();
		m_SettingsHandle = services.GetSettingsHandle();

		// Output is batched: text printed within one 300 ms interval reaches the shell pane in a
		// single OutputString call.
		m_FlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
		m_FlushTimer.Tick += FlushOutputPanes;
		m_FlushTimer.Start();

		m_SolutionHost = new DteSolutionHost(this);
		new ModelessModeController(this);

		try { debuggerEvents = core.Dte.Events.DebuggerEvents; }
		catch (COMException x)
		{
			VisualGDBPackageCommon.ReportMissingVCPPTools("failed to query DebuggerEvents object from Visual Studio", x);
			m_FlushTimer.Stop();
			throw new OperationCanceledException();
		}

		debuggerEvents.OnEnterBreakMode += OnEnterBreakMode;
		debuggerEvents.OnEnterRunMode += OnEnterRunMode;
		debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;

		var vgpSettings = services.GetSettings();

		IVsOutputWindow outputWindow = package.VSOutputWindow ?? throw new Exception("Failed to connect to the Output window");

		Guid guid;
		// The three optional panes are created hidden (third argument 0) and cleared with the
		// solution (fourth argument 1). The advanced pane below is not cleared with the solution.
		if (vgpSettings.Common.Output.EnableLauncherOutputPane)
		{
			guid = new Guid(m_LauncherPaneGuid);
			outputWindow.CreatePane(ref guid, "VisualGDB Launcher Output", 0, 1);
			launcherOutputPane = GetOutputPaneWrapper(outputWindow, guid, false);
		}

		if (vgpSettings.Common.Output.EnableProgramOutputPane)
		{
			guid = new Guid(m_ProgramOutputPaneGuid);
			outputWindow.CreatePane(ref guid, "VisualGDB Program Output", 0, 1);
			programOutputPane = GetOutputPaneWrapper(outputWindow, guid, false);
		}

		if (vgpSettings.Common.Output.EnableCustomActionsOutputPane)
		{
			guid = new Guid(m_CustomActionOutputPaneGuid);
			outputWindow.CreatePane(ref guid, "VisualGDB Custom Shortcuts Output", 0, 1);
			customActionOutputPane = GetOutputPaneWrapper(outputWindow, guid, false);
		}

		// Unlike the other three, this pane is created whatever the settings say, and its writer
		// hides it once no scope is using it.
		guid = new Guid(m_AdvancedProjectOutputPaneID);
		outputWindow.CreatePane(ref guid, "Advanced VisualGDB Project Output", 0, 0);
		advancedProjectOutputPane = GetOutputPaneWrapper(outputWindow, guid, true);

		// Automated test mode loads a shell package by its GUID, opens Test Explorer only when the
		// host's major version is 11, and starts the remote-control server for the tests.
		if (services.IsAutomatedTestMode())
		{
			Guid packageGuid = new Guid("F1C25864-3097-11D2-A5C5-00C04F7968B4");

			IVsPackage loadedPackage;

			package.GetService<SVsShell, IVsShell>().LoadPackage(ref packageGuid, out loadedPackage);

			if (PopupServices.HostInfo.GetMajorVersion() == 11)
				core.Dte.ExecuteCommand("TestExplorer.ShowTestExplorer", "");

			m_UnitTests = new global::UnitTests();

			VisualGDB.AutoTests.RemoteControlServer.Initialize(package);
		}

		sessionManager = new SessionManager(package, core, this);
		m_SourceBarManager = new SourceBarManager(package, core);
	}

	/// <summary>
	/// Runs on the dispatcher thread on each 300 ms tick, so writes to the shell panes happen on
	/// that thread even when Print was called from elsewhere.
	/// </summary>
	void FlushOutputPanes(object sender, EventArgs e)
	{
		foreach (var w in outputPanes)
			w.Flush();
	}

	/// <summary>
	/// Returns null when the output window has no pane for the id; only wrappers that were created
	/// are registered for flushing.
	/// </summary>
	OutputPaneWriter GetOutputPaneWrapper(IVsOutputWindow wnd, Guid id, bool hideByDefault = false)
	{
		wnd.GetPane(ref id, out var realPane);

		if (realPane == null)
			return null;

		var res = new OutputPaneWriter(realPane, hideByDefault);
		outputPanes.Add(res);
		return res;
	}

	/// <summary>
	/// Only the launcher and program panes can be targeted; any other target is dropped silently.
	/// The text is only buffered here and appears on the next timer flush.
	/// </summary>
	internal void WriteToPane(OutputTarget paneType, string text, bool isLine)
	{
		switch (paneType)
		{
			case OutputTarget.Launcher:
				launcherOutputPane?.Print(text, isLine);
				return;
			case OutputTarget.Program:
				programOutputPane?.Print(text, isLine);
				return;
		}
	}

	/// <summary>
	/// Design mode here means that debugging has ended, so the break flag is cleared without
	/// raising an event.
	/// </summary>
	private void OnEnterDesignMode(dbgEventReason Reason)
	{
		IsInBreakMode = false;
	}

	/// <summary>
	/// The flag changes before the event is raised, so handlers already see IsInBreakMode as false.
	/// </summary>
	private void OnEnterRunMode(dbgEventReason Reason)
	{
		IsInBreakMode = false;
		RunModeEntered?.Invoke();
	}

	/// <summary>
	/// The ExecutionAction argument is left untouched, so DTE keeps its default action after break
	/// mode is entered.
	/// </summary>
	private void OnEnterBreakMode(dbgEventReason Reason, ref dbgExecutionAction ExecutionAction)
	{
		IsInBreakMode = true;
		BreakModeEntered?.Invoke();
	}

	public string CurrentFunctionName => m_Core.Dte.Debugger.CurrentStackFrame.FunctionName;

	public event ThreadStart Disposing;
	public event ThreadStart BreakModeEntered;
	public event ThreadStart RunModeEntered;

	public bool IsInBreakMode { get; private set; }

	public void ToggleHexDisplay()
	{
		m_Core.Dte.Debugger.HexDisplayMode = !m_Core.Dte.Debugger.HexDisplayMode;
	}

	public void ExecuteCommand(string name, string args)
	{
		m_Core.Dte.ExecuteCommand(name, args);
	}

	/// <summary>
	/// Does nothing unless a session is active and the debugger is in break mode. The override
	/// value is visible to the controller only while Go runs, and the finally block clears it even
	/// if Go throws.
	/// </summary>
	public void RunWithOverride(string value, bool waitForBreakOrEnd)
	{
		if (sessionManager.ActiveSession == null)
			return;
		if (m_Core.Dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
			return;
		try
		{
			sessionManager.ActiveSession.Controller.OverrideValue = value;
			m_Core.Dte.Debugger.Go(waitForBreakOrEnd);
		}
		finally
		{
			sessionManager.ActiveSession.Controller.OverrideValue = null;
		}
	}

	/// <summary>
	/// Sends the name with a "$PREPROCESS:" prefix through the debugger's expression evaluator and
	/// returns its value, or null when no expression object comes back.
	/// </summary>
	public string EvaluatePreprocessed(string name)
	{
		return m_Core.Dte.Debugger.GetExpression("$PREPROCESS:" + name, false, -1)?.Value;
	}

	/// <summary>
	/// Returns null when there is no current project; otherwise it returns whatever TryLoadSettings
	/// leaves in its out parameter.
	/// </summary>
	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		EnvDTE.Project project = m_Core.Project;

		if (project == null)
			return null;

		ProjectConfigHelper.TryLoadSettings(m_Core.Dte, project, out VisualGDBProjectSettings2 Settings);
		return Settings;
	}

	public string GetProjectRoot()
	{
		return m_Core.GetActiveProjectInfo().GetRootDirectory();
	}

	/// <summary>
	/// findInSolution selects the helper that searches the whole solution; otherwise the name is
	/// resolved with the active-project helper.
	/// </summary>
	public void ExecuteForProject(string projectName, bool findInSolution, Type pageType)
	{
		EnvDTE.Project project;

		if (findInSolution)
			project = VCProjectHelpers.FindProjectByUniqueName(m_Core.Dte, projectName);
		else
			project = VCProjectHelpers.GetActiveProjectByUniqueName(m_Core.Dte, projectName);

		IdePackageHost.GDBProjectProperties.ExecuteForProject(m_Core, project, pageType);
	}

	/// <summary>
	/// Returns ClosedImplicitly for an empty name, for a document that is not open, or for one
	/// without a hierarchy. A null saveChanges lets the shell prompt, true saves a dirty document,
	/// and false discards changes. Any HRESULT other than S_OK from CloseFrame is reported as
	/// ClosedWithErrors.
	/// </summary>
	public DocumentCloseResult CloseDocument(string fileName, bool? saveChanges)
	{
		if (string.IsNullOrEmpty(fileName))
			return DocumentCloseResult.ClosedImplicitly;

		if (VsShellUtilities.IsDocumentOpen(new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_Core.Dte), fileName, Guid.Empty, out var hierarchy, out var itemID, out var windowFrame))
		{
			if (hierarchy != null)
			{
				var flags = FrameClosePrompt;
				if (saveChanges.HasValue)
					flags = saveChanges.Value ? FrameCloseSaveChanges : FrameCloseDiscardChanges;

				if (windowFrame.CloseFrame(flags) == VSConstants.S_OK)
					return DocumentCloseResult.ClosedCleanly;
				else
					return DocumentCloseResult.ClosedWithErrors;
			}
		}
		return DocumentCloseResult.ClosedImplicitly;
	}

	/// <summary>
	/// Returns null when the project is not found. GetRequiredProjectAdapter below throws instead
	/// and looks the name up with the solution-wide helper.
	/// </summary>
	public IVCProject GetProjectAdapter(string visualStudioUniqueName)
	{
		EnvDTE.Project prj = VCProjectHelpers.GetActiveProjectByUniqueName(m_Core.Dte, visualStudioUniqueName);
		if (prj == null)
			return null;

		return m_Core.CreateVCProject(prj, true);
	}

	public IVCProject GetRequiredProjectAdapter(string visualStudioUniqueName)
	{
		EnvDTE.Project prj = VCProjectHelpers.FindProjectByUniqueName(m_Core.Dte, visualStudioUniqueName);
		if (prj == null)
			throw new Exception("No project in the solution corresponds to " + visualStudioUniqueName);

		return m_Core.CreateVCProject(prj, true);
	}

	/// <summary>
	/// Line and column are zero-based, as in the shell's TextSpan. The mode flags are checked in
	/// order: OnlyIfAlreadyOpened returns null before anything is opened, and
	/// UseExistingViewIfAvailable takes the view of an open frame and skips OpenDocument. Returns
	/// null when no text view results, for example when a designer view opens.
	/// </summary>
	public IEditableDocument OpenDocument(string fileName, int iLine = -1, int iColumn = -1, SourceOpenMode mode = SourceOpenMode.None)
	{
		Microsoft.VisualStudio.Shell.ServiceProvider sp = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_Core.Dte);

		Guid logicalView;

		if (0 != (mode & SourceOpenMode.Designer))
			logicalView = VSConstants.LOGVIEWID_Designer;
		else
			logicalView = Guid.Empty;

		IVsTextView textView = null;

		if ((mode & SourceOpenMode.OnlyIfAlreadyOpened) != 0 && !VsShellUtilities.IsDocumentOpen(sp, fileName, logicalView, out _, out _, out _))
			return null;

		if ((mode & SourceOpenMode.UseExistingViewIfAvailable) != 0 && VsShellUtilities.IsDocumentOpen(sp, fileName, logicalView, out _, out _, out var existingFrame))
			textView = VsShellUtilities.GetTextView(existingFrame);

		IVsNewDocumentStateContext ndocContext = null;
		try
		{
			if ((mode & SourceOpenMode.TemporaryIndependentTab) != 0)
			{
				if (sp.GetService(typeof(SVsUIShellOpenDocument)) is IVsUIShellOpenDocument3 uiShellOpenDocument3)
				{
					// This class's own type GUID is passed to SetNewDocumentState. The finally
					// block restores the previous state, so only this one open is provisional.
					var g = typeof(DebuggerIntegration).GUID;
					ndocContext = uiShellOpenDocument3.SetNewDocumentState(NewDocumentStateProvisional, ref g);
				}
			}

			if (textView == null)
				VsShellUtilities.OpenDocument(sp, fileName, logicalView, out _, out _, out _, out textView);
		}
		catch (Exception x)
		{
			// Every failure while opening is rethrown wrapped together with the file name.
			throw new FilePreservingException(x, fileName);
		}
		finally
		{
			if (ndocContext != null)
				ndocContext.Restore();
		}

		if (textView == null)
			return null;

		// A negative line skips positioning. A negative column is clamped to 0, so
		// OpenDocument(path, 9) leaves the caret at the start of the tenth line.
		if (iLine >= 0)
		{
			if (iColumn < 0)
				iColumn = 0;

			textView.EnsureSpanVisible(new TextSpan() { iStartLine = iLine, iEndLine = iLine, iEndIndex = iColumn, iStartIndex = iColumn });
			textView.SetSelection(iLine, iColumn, iLine, iColumn);
		}
		return new OpenedTextViewDocument(textView);
	}

	/// <summary>
	/// Creates the symbol results window if needed and passes the request to its inner control,
	/// which is skipped if that control does not exist yet.
	/// </summary>
	public void PresentSymbolResults(SymbolNavigationRequest symbolNavigationTask)
	{
		m_Core.findSymbolResultsWindow.GetOrCreateModel(SymbolSearchActivation.ActivationReason.Code, (ToolWindowHost<SymbolResultsModel> m) => m.InnerControl?.PresentOperation(symbolNavigationTask, true));
	}

	/// <summary>
	/// DTE's StackFrames collection is one-based while index is zero-based: index 0 selects
	/// Item(1), the top frame.
	/// </summary>
	public void SetCurrentStackFrame(int index)
	{
		m_Core.Dte.Debugger.CurrentStackFrame = m_Core.Dte.Debugger.CurrentThread.StackFrames.Item(index + 1);
	}

	/// <summary>
	/// Does nothing when the live watch window host is null; otherwise it creates the window's
	/// model if needed and adds the variable.
	/// </summary>
	public void AddLiveWatch(string projectName, string variableName, ulong address, ScalarVariableType scalarType)
	{
		m_Core.liveWatchWindow?.GetOrCreateModel(LiveWatchActivationReason.Automatic, (LiveWatchToolControl c) => c.Controller.AddLiveVariable(projectName, variableName, address, scalarType));
	}

	public void SetStatusText(string text)
	{
		m_Statusbar?.SetText(text);
	}

	/// <summary>
	/// A non-null phase with a positive total shows the progress bar, for example ("Indexing", 3,
	/// 10) shows 3 of 10. Any other combination clears the bar through the same cookie.
	/// </summary>
	public void ReportProgress(string phase, int lastCompletedItem, int totalItems)
	{
		const int STD_NORMAL = 0;
		const int STD_PROGRESS = 1;
		if (phase != null && totalItems > 0)
		{
			m_Statusbar.Progress(ref progress, STD_PROGRESS, phase, (uint)lastCompletedItem, (uint)totalItems);
			return;
		}
		m_Statusbar.Progress(ref progress, STD_NORMAL, null, 0, 0);
	}

	public void InvalidateProjectConfiguration2(string projectName)
	{
		m_Package.GetCppLanguageServiceInstance().InvalidateProjectConfiguration(projectName);
	}

	public void LaunchSession(GDBSessionLaunchOptions Options, bool bConfigureOnly)
	{
		m_Core.LaunchDebugSession(Options, bConfigureOnly);
	}

	/// <summary>
	/// Raises the change notification for the enable-by-default setting, invalidates language
	/// service settings for all projects (a null project), and then signals that project
	/// dependencies changed.
	/// </summary>
	public void ResetLanguageService()
	{
		m_Core.Settings.CppLanguageServiceEnabledByDefault?.OnValueChanged();
		m_Core.Settings.InvalidateLangaugeServiceSettingsForProject(null);

		m_Core.ProjectDependenciesChanged();
	}

	public CppProjectEngine.Interfaces.ICppLanguageService GetCppLanguageService()
	{
		return CppLanguageService.CppLanguageServiceObject.ActiveService;
	}

	/// <summary>
	/// Outside break mode no evaluation is attempted. The debugger evaluates "$FRAMEANDTHREAD" to
	/// "thread:frame", so "5:2" gives ThreadID 5 and FrameID 2. A missing value, fewer than two
	/// parts, or any parse or COM failure all yield -1 for both IDs.
	/// </summary>
	public FrameAndThreadIDs CurrentFrameAndThread
	{
		get
		{
			try
			{
				if (!IsInBreakMode)
					return new FrameAndThreadIDs { FrameID = -1, ThreadID = -1 };

				var parts = m_Core.Dte.Debugger.GetExpression("$FRAMEANDTHREAD", false, -1)?.Value?.Split(':');
				if (parts == null || parts.Length < 2)
					return new FrameAndThreadIDs { ThreadID = -1, FrameID = -1 };

				return new FrameAndThreadIDs { ThreadID = int.Parse(parts[0]), FrameID = int.Parse(parts[1]) };
			}
			catch
			{
				return new FrameAndThreadIDs { FrameID = -1, ThreadID = -1 };
			}
		}
	}

	public string ProjectFullName => m_Core.Project?.FullName;

	/// <summary>
	/// Null until the session tool window and its inner control exist.
	/// </summary>
	public IProgressCallbackProvider ProgressReporter => m_Core.gdbSessionWindow?.GetExistingModel()?.InnerControl?.Progress;

	public void AddVisualWatch(string header, int lifeTimeMs = -1, ScalarVariableType itemType = default(ScalarVariableType))
	{
		m_Core.visualWatchWindow.GetOrCreateModel(VisualWatchActivationReason.Automatic, (VisualWatchToolControl m) => m.Controller.AddVisualWatch(header, lifeTimeMs, itemType));
	}

	/// <summary>
	/// Tool windows are created on the main thread, so calls from other threads are marshalled
	/// through PopupServices.Invoke. Failures are reported through ErrorReporter rather than thrown
	/// to the caller.
	/// </summary>
	public void AddRealtimeWatch(RealtimeWatchRequest request)
	{
		Action<RealTimeWatchToolControl> addWatch = c =>
		{
			try { c.AddExplicitWatch(request); }
			catch (Exception x) { ErrorReporter.ReportException(x); }
		};

		if (IsMainThread)
			m_Core.realTimeWatchWindow.GetOrCreateModel(RealTimeWatchActivationReason.Automatic, addWatch);
		else
			PopupServices.Invoke(() =>
			{
				try { m_Core.realTimeWatchWindow.GetOrCreateModel(RealTimeWatchActivationReason.Automatic, addWatch); }
				catch (Exception x) { ErrorReporter.ReportException(x); }
				return 0;
			});
	}

	/// <summary>
	/// A breakpoint cannot be added while the target runs. In run mode the target is suspended, the
	/// debugger breaks and waits, the breakpoint is added and execution resumes; the suspension
	/// ends when the using block disposes. Any error is reported rather than thrown, and the status
	/// message appears only on success.
	/// </summary>
	public void AddBreakpointAtAddress(ulong breakpointAddress)
	{
		try
		{
			if (m_Core.Dte.Debugger.CurrentMode == dbgDebugMode.dbgRunMode)
			{
				var controller = sessionManager.ActiveSession?.Controller;
				if (controller == null)
					throw new Exception("No GDB session is active");

				using (((GdbBackend)controller.GetBackend()).SuspendTarget())
				{
					m_Core.Dte.Debugger.Break(true);
					// The address is written in hex with at least eight digits, so 0x1234 becomes
					// "0x00001234"; wider addresses keep every digit.
					m_Core.Dte.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", $"0x{breakpointAddress:x8}",
						1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
					m_Core.Dte.Debugger.Go(false);
				}
			}
			else
				m_Core.Dte.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", $"0x{breakpointAddress:x8}",
					1, "", 0, dbgHitCountType.dbgHitCountTypeNone);

			ErrorReporter.ShowStatusMessage("Breakpoint added. You can use the Breakpoints window to view it.");
		}
		catch (Exception x) { ErrorReporter.ReportException(x); }
	}

	public ISolutionConfigurationsModel CreatePageModel()
	{
		return new SolutionConfigurationsEditor(m_Core, false);
	}

	public string[] GetOpenDocumentPaths()
	{
		return m_Core.Dte.Documents.OfType<EnvDTE.Document>().Select(doc => doc.FullName).ToArray();
	}

	/// <summary>
	/// A null array is ignored. Each failing file is logged and the remaining files are still
	/// opened.
	/// </summary>
	public void OpenDocuments(string[] fileNames)
	{
		if (fileNames != null)
			foreach (var fn in fileNames)
			{
				try { OpenDocument(fn, -1, -1, SourceOpenMode.None); }
				catch (Exception x) { Diagnostics2.Default2.LogException(x, "Failed to open " + fn); }
			}
	}

	/// <summary>
	/// With a reason, the session window's model is created or activated. With null, the model is
	/// only reconnected if it matches the current context.
	/// </summary>
	public void SetSessionActivation(GDBSessionActivationReason? reason)
	{
		if (reason.HasValue)
		{
			m_Core.gdbSessionWindow.GetOrCreateModel(reason.Value, null);
			return;
		}
		m_Core.gdbSessionWindow.ReconnectModelInCurrentContextIfMatches(null, true);
	}

	/// <summary>
	/// When focus is requested, the DTE window with the fixed GUID is activated first. The returned
	/// scope registers with the pane's writer and should be disposed when done, because that is
	/// when a hide-by-default pane is hidden again.
	/// </summary>
	public IOutputPane GetOutputPane(OutputPaneType outputType, bool focus)
	{
		if (focus)
			m_Core.Dte.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();

		var pane = GetOutputPaneForType(outputType) ?? throw new ArgumentException($"Could not get a pane for {outputType}");

		return new OutputPaneScope(focus, pane);
	}

	/// <summary>
	/// A ChangeDirectory command sets the terminal directory, a StartProcess command starts the
	/// translated executable, and any other command resets the directory to the remote root "/".
	/// Paths are translated through the remote host settings first.
	/// </summary>
	public void OpenTerminal(RemoteHostSettings remoteHost, TerminalCommand command, VisualGDBProjectSettings2 currentProject = null)
	{
		m_Core.smartTerminalWindow.Invoke((ToolWindowHost<SmartTerminalModel> model) =>
		{
			var terminal = model.InnerControl;
			if (terminal == null)
				return;

			if (command is TerminalCommand.ChangeDirectory cd)
				terminal.CurrentDirectory = RemotePathHelper.Translate(remoteHost, cd.Path);
			else if (command is TerminalCommand.StartProcess start)
				terminal.StartCommand(new ExecutableEntry(start.GetCommandLine(), RemotePathHelper.Translate(remoteHost, start.ExecutablePath), (ModifiedEnvirionment)null));
			else
				terminal.CurrentDirectory = RemotePathHelper.Translate(remoteHost, "/");
		}, ToolWindowActivationMode.Activate);
	}

	public IDisposable SuspendBreakpoints()
	{
		return new BreakpointSuspension(m_Core);
	}

	/// <summary>
	/// Most kinds activate a tool window and capture its control through the callback. Disassembly
	/// builds a window through reflection and returns the host directly. Unlisted kinds return
	/// null, and lifecycle wrappers are unwrapped to their inner control before returning.
	/// </summary>
	public object OpenToolWindow(ToolWindowKind kind)
	{
		object ret = null;
		switch (kind)
		{
			case ToolWindowKind.MemoryExplorer:
				m_Core.memoryExplorerWindow.Invoke((MemoryExplorerToolControl c) => ret = c.Controller, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.StopWatch:
				m_Core.chronometerWindow.Invoke((ChronometerToolControl c) => ret = c, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.CoverageReportViewer:
				m_Core.codeCoverageWindow.Invoke((CoverageReportsToolControl c) => ret = c, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.LiveTracing:
				m_Core.liveTracingWindow.Invoke((LiveTracingToolControl c) => ret = c, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.LiveWatch:
				m_Core.liveWatchWindow.Invoke((LiveWatchToolControl c) => ret = c, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.Disassembly:
				{
					var provider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_Core.Dte).GetService(new Guid("C237820F-D3E3-41E5-836B-AD3E964E23AB")) ?? throw new Exception("Failed to locate the disassembly window provider");
					var method = provider.GetType().GetMethod("CreateDisassemblyWindow");
					if (method == null)
						throw new Exception("Failed to locate the CreateDisassemblyWindow() method");

					// The single array slot receives the out parameter of CreateDisassemblyWindow
					// when MethodInfo.Invoke copies it back.
					object[] args = { null };
					method.Invoke(provider, args);
					var disassembly = new DisassemblyWindowHost(args[0] ?? throw new Exception("Failed to create the disassembly window"), this);
					disassembly.Show2();
					return disassembly;
				}
			case ToolWindowKind.CodeExplorer:
				m_Core.codeExplorerWindow.Invoke((CodeExplorerToolControl c) => ret = c, ToolWindowActivationMode.Activate);
				break;
			case ToolWindowKind.SmartTerminal:
				m_Core.smartTerminalWindow.Invoke((ToolWindowHost<SmartTerminalModel> c) => ret = c, ToolWindowActivationMode.Activate);
				break;
		}

		// Host objects such as the smart terminal's ToolWindowHost are unwrapped here, so callers
		// get the inner control rather than the host.
		if (ret is IToolWindowLifecycle lifecycle)
			ret = lifecycle.GetInnerControlObject();

		return ret;
	}

	/// <summary>
	/// Throws on an empty path. Returns null when the file is not open or its document view does
	/// not implement ILanguageSourceDocument.
	/// </summary>
	public IIDEFileProxy GetOpenDocumentHost(string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			throw new ArgumentException(nameof(filePath));

		if (VsShellUtilities.IsDocumentOpen(new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)m_Core.Dte), filePath, Guid.Empty, out var uiHierarchy, out var itemID, out var windowFrame))
		{
			if (windowFrame != null)
			{
				windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view);
				return (view as ILanguageSourceDocument)?.Bind<IIDEFileProxy>();
			}
		}
		return null;
	}

	/// <summary>
	/// Failures are only logged. Invoke returning null means no coverage window exists, which is
	/// logged as a warning.
	/// </summary>
	public void OpenCoverageReport(string FullPath, string displayName)
	{
		Diagnostics2.Verbose.Log("Loading " + FullPath + "...");
		try
		{
			if (m_Core.codeCoverageWindow.Invoke((CoverageReportsToolControl m) => m.ShowReport(FullPath, displayName), ToolWindowActivationMode.Activate) == null)
				Diagnostics2.Verbose.Log("Warning: no coverage report tool window");
		}
		catch (Exception x)
		{
			Diagnostics2.Verbose.LogException(x, "Failed to open " + FullPath + ".");
		}
	}

	/// <summary>
	/// Does nothing outside break mode. The backend stops catching exceptions before the target
	/// resumes, and StepInto(true) waits for the step to finish.
	/// </summary>
	public void StepInto(GdbController controller)
	{
		if (m_Core.Dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
			return;

		((GdbBackend)controller.GetBackend()).DisableAllExceptionsWhenLeaving();

		m_Core.Dte.Debugger.StepInto(true);
	}

	public void AddBreakpoint(BreakpointRequest task)
	{
		switch (task.Kind)
		{
			case BreakpointKind.SourceLine:
				m_Core.Dte.Debugger.Breakpoints.Add("", task.FileName, (int)task.LineNumber + 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				return;
			case BreakpointKind.Function:
				m_Core.Dte.Debugger.Breakpoints.Add(task.FunctionName, "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				return;
			default:
				throw new Exception("Unsupported breakpoint type");
		}
	}

	/// <summary>
	/// lineNumber is compared as-is with DTE's one-based FileLine. File names are compared through
	/// NameHelper, and only the first match is deleted.
	/// </summary>
	public void RemoveBreakpoint(string fileName, int lineNumber)
	{
		foreach (EnvDTE.Breakpoint b in m_Core.Dte.Debugger.Breakpoints)
			if (NameHelper.FileNamesMatch(b.File, fileName) && b.FileLine == lineNumber)
			{
				b.Delete();
				return;
			}
	}

	public void OpenLowLevelTerminal(DeviceTerminalSettings terminal, VisualGDBProjectSettings2 project, string compilerRootDirectory, GDBServerBreakMode gdbBreakMode)
	{
		var settings = new VsDiagnosticLaunchSink(terminal, project, compilerRootDirectory, gdbBreakMode);
		m_Core.rawTerminalWindow.Invoke((ToolWindowHost<LowLevelTerminalModel> m) => m.InnerControl?.Initialize(settings), ToolWindowActivationMode.Activate);
	}

	/// <summary>
	/// The terminal window is not opened if it is closed. A scope is returned only when an open
	/// terminal reported a disconnect, and disposing it reconnects; otherwise null is returned.
	/// </summary>
	public IDisposable TryDisconnectTerminal(string remoteAddress)
	{
		bool disconnected = false;
		m_Core.rawTerminalWindow.InvokeIfOpen((ToolWindowHost<LowLevelTerminalModel> m) => disconnected = m.InnerControl.InnerController?.Disconnect(remoteAddress) ?? false);

		if (disconnected)
			return new TerminalReconnectScope(m_Core);

		return null;
	}

	public void ApplyDocumentFilter(Predicate<string> keep)
	{
		DteHelpers.ApplyDocumentFilter(m_Core.Dte, keep);
	}

	public ICompletionCache CacheStore => m_CompletionCache;

	/// <summary>
	/// Averages the red, green and blue channels of the theme's text brush: (200,200,200) gives
	/// 0.78 and returns true, while (30,30,30) gives 0.12 and returns false. A missing resource, a
	/// brush that is not a solid colour, or any exception returns false.
	/// </summary>
	public static bool IsLightThemeActive()
	{
		try
		{
			if ((System.Windows.Application.Current.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey) as SolidColorBrush)?.Color is Color c)
				if ((c.R + c.G + c.B) / (255.0 * 3) > 0.5)
					return true;
		}
		catch { }

		return false;
	}

	public bool UsesLightTheme => IsLightThemeActive();

	/// <summary>
	/// Invokes the standard Tools &gt; Options command with the page type's GUID as its argument,
	/// which opens the dialog on that page. Unlisted page types throw ArgumentException.
	/// </summary>
	public void ShowOptionsPage(OptionsPageType page)
	{
		CommandID CmdOptionsPage = new CommandID(VSConstants.GUID_VSStandardCommandSet97, VSConstants.cmdidToolsOptions);
		var mcs = m_Package.GetService<IMenuCommandService, MenuCommandService>();
		string toInvoke;
		switch (page)
		{
			case OptionsPageType.CodeNavigation:
				toInvoke = typeof(VisualGDB.VSPackage.OptionsPages.CppLanguageService.CodeJumpsOptionsPage).GUID.ToString();
				break;
			case OptionsPageType.BuildLog:
				toInvoke = typeof(VisualGDB.VSPackage.OptionsPages.AdvancedBuildLogOptionsPage).GUID.ToString();
				break;
			case OptionsPageType.Iot:
				toInvoke = typeof(VisualGDB.VSPackage.OptionsPages.EmbeddedOptionsPage).GUID.ToString();
				break;
			default:
				throw new ArgumentException(nameof(page));
		}

		mcs.GlobalInvoke(CmdOptionsPage, toInvoke);
	}

	public void Reserved()
	{
	}

	/// <summary>
	/// Null paths and files that do not exist are ignored, only items under source control are
	/// checked out, and errors are logged rather than thrown.
	/// </summary>
	public void CheckOutFile(string localPath)
	{
		try
		{
			if (localPath == null)
				return;
			if (!File.Exists(localPath))
				return;
			if (m_Core.Dte.SourceControl.IsItemUnderSCC(localPath))
				m_Core.Dte.SourceControl.CheckOutItem(localPath);
		}
		catch (Exception x) { Diagnostics2.Default2.LogException(x, "failed to check out " + localPath); }
	}

	/// <summary>
	/// Marks the active session as having an open memory view. The accessor passed on is null when
	/// no session or controller exists.
	/// </summary>
	public IMemoryView ShowAdvancedMemory(int resourceId)
	{
		var view = m_Package.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>(resourceId);
		var activeSession = sessionManager?.ActiveSession;
		if (activeSession != null)
			activeSession.IsMemoryViewOpened = true;

		view.AttachMemoryAccessor(resourceId, sessionManager.ActiveSession?.Controller?.GetMemoryAccessor());
		return view;
	}

	/// <summary>
	/// Returns null when the factory service is missing or the dialog fails to start. Disposing the
	/// returned handle ends the dialog.
	/// </summary>
	public ProgressContext StartWaitDialog(string title, string message, bool allowCancel)
	{
		var svc = m_Package.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>();
		if (svc == null)
			return null;

		svc.CreateInstance(out var dlg);

		if (ErrorHandler.Succeeded(dlg.StartWaitDialog(title, message, null, null, null, 0, allowCancel, true)))
			return new WaitDialogHandle(dlg);

		return null;
	}

	/// <summary>
	/// Documents are saved first. With CloseMemoryFiles every document is then closed, and the
	/// shell prompts for any changes still unsaved.
	/// </summary>
	public void SaveAllDocuments(SaveAllFlags flags = SaveAllFlags.None)
	{
		m_Core.Dte.Documents.SaveAll();
		if ((flags & SaveAllFlags.CloseMemoryFiles) != 0)
			m_Core.Dte.Documents.CloseAll(vsSaveChanges.vsSaveChangesPrompt);
	}

	/// <summary>
	/// Returns false at once off the main thread. The routine runs on a worker thread while the
	/// main thread polls every 100 ms for cancellation. On cancel, the cancel callback runs, or the
	/// worker is aborted when there is none, and waiting stops. An exception from the routine is
	/// rethrown wrapped in TargetInvocationException. Other failures, such as the dialog service,
	/// return false.
	/// </summary>
	public bool RunWithWaitDialog(ThreadStart routine, string title, string message, bool allowCancel, ThreadStart cancel)
	{
		Exception routineError = null;
		IVsThreadedWaitDialog2 waitDialog = null;
		try
		{
			if (!IsMainThread)
				return false;

			m_Package.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>().CreateInstance(out waitDialog);
			waitDialog.StartWaitDialog(title, message, null, null, null, 0, allowCancel, true);

			System.Threading.Thread worker = new System.Threading.Thread(() =>
			{
				try
				{
					routine();
				}
				catch (Exception x) { routineError = x; }
			});

			// A single-threaded COM apartment lets the routine use COM objects that need one.
			worker.SetApartmentState(ApartmentState.STA);

			worker.Start();

			while (!worker.Join(100))
			{
				waitDialog.HasCanceled(out var canceled);
				if (canceled)
				{
					if (cancel != null)
						cancel();
					else
						worker.Abort();

					break;
				}
			}

			// After a cancel the worker may still be running; only an error it has already stored
			// by this point is rethrown.
			if (routineError != null)
				throw new TargetInvocationException(routineError);

			return true;
		}
		catch
		{
			if (routineError != null)
				throw new TargetInvocationException(routineError);

			return false;
		}
		finally
		{
			// Ending the dialog is best-effort, so a failure here cannot replace the method's
			// result or exception.
			try
			{
				if (waitDialog != null)
					waitDialog.EndWaitDialog(out var canceled);
			}
			catch { }
		}
	}

	/// <summary>
	/// Only the program output pane is affected.
	/// </summary>
	public void ClearAndActivateOutput()
	{
		programOutputPane?.Clear();
		programOutputPane?.ActivateGui();
	}

	/// <summary>
	/// Covers the three optional panes only; the advanced project pane is shown and hidden by its
	/// own scopes.
	/// </summary>
	internal void SetOutputPanesVisible(bool visible)
	{
		if (!visible)
		{
			launcherOutputPane?.Hide();
			programOutputPane?.Hide();
			customActionOutputPane?.Hide();
			return;
		}

		launcherOutputPane?.ActivateGui();
		programOutputPane?.ActivateGui();
		customActionOutputPane?.ActivateGui();
	}

	/// <summary>
	/// Disposing is raised first so listeners can still use this object. The DTE handlers are then
	/// removed and the source bar manager is disposed and cleared.
	/// </summary>
	public void Dispose()
	{
		Disposing?.Invoke();
		m_FlushTimer.Stop();
		debuggerEvents.OnEnterBreakMode -= OnEnterBreakMode;
		debuggerEvents.OnEnterRunMode -= OnEnterRunMode;
		debuggerEvents.OnEnterDesignMode -= OnEnterDesignMode;
		DisposableAction.DisposeAndClear(ref m_SourceBarManager);
	}

	/// <summary>
	/// Passes a new unfocused scope on the advanced pane. This throws ArgumentException if that
	/// pane's writer could not be created.
	/// </summary>
	public IValueWindow CreateValueWindow(ValueWindowRequest request)
	{
		return m_Core.ValueWindowFactory.Create(request, GetOutputPane(OutputPaneType.AdvancedProjectOutput, false));
	}

	public void CloseActiveReport2()
	{
		m_Core.codeCoverageWindow.GetExistingControl()?.Controller?.CloseActiveReport();
	}

	/// <summary>
	/// Runs on the main thread and attaches the session only if the XSCT window's model matches the
	/// current context, as ReconnectModelInCurrentContextIfMatches decides with the reconnect flag.
	/// </summary>
	public void AttachSessionAsync(XsctSession session, bool reconnect = false)
	{
		PopupServices.RunOnMainThread(() => m_Core.xsctSessionWindow.ReconnectModelInCurrentContextIfMatches((ToolWindowHost<XsctSessionController> m) => m.InnerControl.AttachSession(session), reconnect));
	}

	public void NoOpHandler(object argument)
	{
	}

	public void ShowTaskWindow()
	{
		m_Core.TaskWindowFactory.Invoke(null, ToolWindowActivationMode.Activate);
	}

	/// <summary>
	/// True only when a session, its controller and its backend exist and the backend status
	/// reports an active target.
	/// </summary>
	public bool IsGdbSessionActive => sessionManager.ActiveSession?.Controller?.GetBackend()?.GetStatus().ActiveTarget != null;

	public PackageServices OptionsService => m_Core.Services;

	public bool CommandManagerEnabled => m_Core.Settings.CommandManager.Enabled;

	public IFontsAndColorsReader FontsAndColors => m_Package.FontsAndColorsReader;

	public void ResetMemoryPane()
	{
		m_Core.MemoryPane.Reset();
	}

	/// <summary>
	/// Only bindings that refresh after this call go to the separate window; existing attachments
	/// stay where they are until their content changes.
	/// </summary>
	internal void MarkSourceBarShown()
	{
		m_SourceBarManager.ShowInSeparateWindow = true;
	}

	public ISettingsProvider CreateSettingsProvider()
	{
		return SettingsProviderFactory.Instance.Create();
	}

	public AiEngine ServiceLocator => m_Core.CodingEngine;

	/// <summary>
	/// Print may be called from any thread because it only appends under the buffer lock. The set
	/// of active scopes decides visibility: the first scope, or any scope asking for focus,
	/// activates the pane. When the last scope ends, a pane created with hideByDefault is hidden.
	/// </summary>
	class OutputPaneWriter
	{
		IVsOutputWindowPane m_Pane;
		readonly bool HideByDefault;
		private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();
		private readonly HashSet<OutputPaneScope> activePanels = new HashSet<OutputPaneScope>();

		public OutputPaneWriter(IVsOutputWindowPane wrapped, bool hideByDefault)
		{
			m_Pane = wrapped;
			HideByDefault = hideByDefault;
		}

		public void Print(string text, bool isLine)
		{
			lock (buffer)
			{
				if (isLine)
					buffer.AppendLine(text);
				else
					buffer.Append(text);
			}
		}

		/// <summary>
		/// The text is copied and the buffer cleared inside the lock, but OutputString runs outside
		/// it, so printing threads are not blocked by the shell call. An empty buffer makes no
		/// shell call.
		/// </summary>
		public void Flush()
		{
			string toWrite;
			lock (buffer)
			{
				if (buffer.Length == 0)
					return;
				toWrite = buffer.ToString();
				buffer.Length = 0;
			}
			m_Pane.OutputString(toWrite);
		}

		public void Clear()
		{
			m_Pane.Clear();
		}

		public void ActivateGui()
		{
			m_Pane.Activate();
		}

		public void Hide()
		{
			m_Pane.Hide();
		}

		/// <summary>
		/// The non-short-circuit | evaluates both operands. The first scope activates the pane
		/// (count 1), while a second scope without focus (count 2) does not.
		/// </summary>
		public void StartPanel(OutputPaneScope panel, bool focus)
		{
			activePanels.Add(panel);

			if (activePanels.Count == 1 | focus)
				m_Pane.Activate();
		}

		/// <summary>
		/// Scopes are held in a set, so a scope started twice is removed by a single EndPanel.
		/// </summary>
		public void EndPanel(OutputPaneScope panel)
		{
			activePanels.Remove(panel);
			if (activePanels.Count == 0)
				if (HideByDefault)
					m_Pane.Hide();
		}
	}

	/// <summary>
	/// Each registered provider gets one FrameBinding per shown editor frame. frameBindings is
	/// keyed by frame for close handling, and documentBindings maps a document to its bindings for
	/// save notifications. FrameShown creates bindings, FrameClosed disposes and removes them, and
	/// DocumentSaved notifies their content.
	/// </summary>
	private class SourceBarManager : ComHelperBase, ISourceBar, IDisposable
	{
		private readonly DocumentManager m_DocumentManager;
		private IdePackageHost m_Core;
		private System.Windows.Window m_TopWindow;
		private HashSet<SourceBarRegistration> m_Registrations = new HashSet<SourceBarRegistration>();

		public event EventHandler ActiveDocumentChanged;

		public bool ShowInSeparateWindow { get; set; }

		/// <summary>
		/// Prefers the document manager's active document and falls back to DTE's active document.
		/// Any exception yields null.
		/// </summary>
		public string ActiveDocumentPath
		{
			get
			{
				try
				{
					string path = m_DocumentManager.ActiveDocument?.File.FullPath;
					if (path == null)
						path = m_Core.Dte.ActiveDocument?.FullName;
					return path;
				}
				catch
				{
					return null;
				}
			}
		}

		public SourceBarManager(VisualGDBPackageCommon package, IdePackageHost core)
		{
			m_DocumentManager = package.DocumentManager;
			m_Core = core;
			m_DocumentManager.FrameShown += OnFrameShown;
			m_DocumentManager.FrameClosed += OnFrameClosed;
			m_DocumentManager.DocumentSaved += OnDocumentSaved;
		}

		/// <summary>
		/// Errors are swallowed per registration, so one failing provider does not stop the save
		/// notification for the others.
		/// </summary>
		private void OnDocumentSaved(object sender, DocumentEventArgs e)
		{
			if (e.Document == null)
				return;

			foreach (var registration in m_Registrations)
			{
				try
				{
					if (registration.documentBindings.TryGetValue(e.Document, out var bindings))
					{
						foreach (var binding in bindings)
							binding.Element?.OnDocumentSaved();
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// The binding is disposed and removed from both maps, so a later save of the document no
		/// longer reaches it.
		/// </summary>
		private void OnFrameClosed(object sender, FrameEventArgs e)
		{
			foreach (var registration in m_Registrations)
			{
				try
				{
					if (registration.frameBindings.TryGetValue(e.Frame, out var binding))
					{
						binding.Dispose();
						registration.frameBindings.Remove(e.Frame);
						if (((DocumentEventArgs)e).Document != null)
							registration.documentBindings.GetOrDefault(((DocumentEventArgs)e).Document)?.Remove(binding);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// ActiveDocumentChanged is raised even for a null frame. A binding is created only for
		/// registrations that have none for this frame yet, so showing the same frame again does
		/// not duplicate content.
		/// </summary>
		private void OnFrameShown(object sender, FrameEventArgs e)
		{
			ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
			if (e.Frame != null)
			{
				foreach (var registration in m_Registrations)
				{
					if (!registration.frameBindings.ContainsKey(e.Frame))
					{
						var binding = new SourceBarRegistration.FrameBinding(e.Frame, registration, this);
						registration.frameBindings[e.Frame] = binding;
						if (((DocumentEventArgs)e).Document != null)
							registration.documentBindings.GetOrInsertNew(((DocumentEventArgs)e).Document).Add(binding);
					}
				}
			}
		}

		public void Dispose()
		{
			m_DocumentManager.FrameShown -= OnFrameShown;
			m_DocumentManager.FrameClosed -= OnFrameClosed;
			m_DocumentManager.DocumentSaved -= OnDocumentSaved;
		}

		/// <summary>
		/// Only one top window exists at a time, because the previous one is closed first. The
		/// returned disposable closes whichever top window is current when it is disposed.
		/// </summary>
		private IDisposable ShowInTopWindow(System.Windows.FrameworkElement element)
		{
			Action close = CloseTopWindow;
			close();
			m_TopWindow = new System.Windows.Window { Width = 800, Height = 70, Title = "Top source bar host" };
			AutomationProperties.SetAutomationId(m_TopWindow, "TopSourceBarHost");
			m_TopWindow.Show();
			m_TopWindow.Topmost = true;
			m_TopWindow.Content = element;
			return new DisposableAction(close);
		}

		/// <summary>
		/// The registration is recorded immediately, while the binding for the active frame is
		/// created later on the main thread. The Contains check there skips registrations that were
		/// disposed before the callback ran. Disposing the returned registration removes all of its
		/// bindings.
		/// </summary>
		public IDisposable AddProvider(ISourceBarProvider provider)
		{
			var registration = new SourceBarRegistration(this, provider);
			m_Registrations.Add(registration);
			PopupServices.RunOnMainThread(() =>
			{
				IVsWindowFrame frame = m_DocumentManager.ActiveFrame;
				if (frame != null)
				{
					var document = m_DocumentManager.ActiveDocument;
					if (document != null && m_Registrations.Contains(registration) && !registration.frameBindings.ContainsKey(frame))
					{
						var binding = new SourceBarRegistration.FrameBinding(frame, registration, this);
						registration.frameBindings[frame] = binding;
						registration.documentBindings.GetOrInsertNew((TrackedDocument)document).Add(binding);
					}
				}
			});
			return registration;
		}

		/// <summary>
		/// Closing errors are ignored and the reference is cleared, so the next ShowInTopWindow
		/// starts fresh.
		/// </summary>
		private void CloseTopWindow()
		{
			try
			{
				m_TopWindow?.Close();
				m_TopWindow = null;
			}
			catch { }
		}

		private class SourceBarRegistration : IDisposable
		{
			private SourceBarManager m_Owner;
			public readonly ISourceBarProvider provider;
			public Dictionary<IVsWindowFrame, FrameBinding> frameBindings = new Dictionary<IVsWindowFrame, FrameBinding>();
			public Dictionary<TrackedDocument, List<FrameBinding>> documentBindings = new Dictionary<TrackedDocument, List<FrameBinding>>();

			public SourceBarRegistration(SourceBarManager owner, ISourceBarProvider provider)
			{
				m_Owner = owner;
				this.provider = provider;
			}

			/// <summary>
			/// Disposes every frame binding, clears both maps and unregisters itself, so new frames
			/// no longer get content from this provider.
			/// </summary>
			public void Dispose()
			{
				foreach (var binding in frameBindings.Values)
					binding.Dispose();

				frameBindings.Clear();
				documentBindings.Clear();
				m_Owner.m_Registrations.Remove(this);
			}

			/// <summary>
			/// Owns the content a provider created for one frame and the attachment that shows it,
			/// and rebuilds both when the provider signals a change.
			/// </summary>
			public class FrameBinding : IDisposable
			{
				private ISourceBarContent m_Content;
				private readonly string m_Path;
				private readonly SourceBarRegistration m_Registration;
				private readonly IVsWindowFrame m_Frame;
				private readonly SourceBarManager m_Manager;
				private IDisposable m_Attachment;

				public Exception LastError { get; private set; }

				public ISourceBarContent Element => m_Content;

				public FrameBinding(IVsWindowFrame frame, SourceBarRegistration registration, SourceBarManager manager)
				{
					// The path is taken from the manager's active document when the binding is
					// created and is reused for every later CreateContent call.
					m_Path = manager.ActiveDocumentPath;
					m_Registration = registration;
					m_Frame = frame;
					m_Manager = manager;
					if (registration.provider is ISourceBarProviderWithNotifications notifying)
						notifying.AddChangeHandler(OnContentChanged);

					Refresh();
				}

				/// <summary>
				/// A provider returning the same instance changes nothing. Otherwise the old
				/// attachment and content are released, and new content is shown in the separate
				/// top window or attached to the frame's text view host. A null result leaves
				/// nothing attached. Exceptions are stored in LastError instead of being thrown.
				/// </summary>
				private void Refresh()
				{
					try
					{
						var content = m_Registration.provider.CreateContent(m_Path);
						if (content == m_Content)
							return;

						Release();
						m_Content = content;
						if (Element != null)
						{
							if (m_Manager.ShowInSeparateWindow)
								m_Attachment = m_Manager.ShowInTopWindow(Element.Element);
							else
							{
								IVsTextView view = VsShellUtilities.GetTextView(m_Frame);
								if (view != null)
								{
									var host = CompletionHost.GetTextViewHost(view);
									if (host != null)
										m_Attachment = host.AttachElement(Element.Element, Element.AttachToBack);
								}
							}
						}
					}
					catch (Exception x)
					{
						LastError = x;
					}
				}

				/// <summary>
				/// The attachment is disposed before the content it displays.
				/// </summary>
				private void Release()
				{
					DisposableAction.DisposeAndClear(ref m_Attachment);
					DisposableAction.DisposeAndClear(ref m_Content);
				}

				/// <summary>
				/// The change handler is removed before release, so a late notification cannot
				/// rebuild content for a disposed binding.
				/// </summary>
				public void Dispose()
				{
					if (m_Registration.provider is ISourceBarProviderWithNotifications notifying)
						notifying.RemoveChangeHandler(OnContentChanged);
					Release();
				}

				private void OnContentChanged(object sender, EventArgs e)
				{
					Refresh();
				}
			}
		}
	}

	private class WaitDialogHandle : ProgressContext, IDisposable
	{
		private IVsThreadedWaitDialog2 m_Dialog;

		public WaitDialogHandle(IVsThreadedWaitDialog2 dialog)
		{
			m_Dialog = dialog;
		}

		public void Dispose()
		{
			m_Dialog.EndWaitDialog(out var canceled);
		}

		/// <summary>
		/// A NaN or negative value shows progress without a known amount (0 of 0). Other values are
		/// scaled to thousandths, so 0.25 becomes 250 of 1000.
		/// </summary>
		public void UpdateProgress(string caption, string message, double progress)
		{
			bool canceled;
			if (double.IsNaN(progress) || progress < 0)
			{
				m_Dialog.UpdateProgress(caption, message, null, 0, 0, false, out canceled);
				return;
			}
			m_Dialog.UpdateProgress(caption, message, null, (int)(progress * 1000), 1000, false, out canceled);
		}
	}

	/// <summary>
	/// Walks the solution's top-level projects and flattens containers: a project of the second
	/// kind constant is searched recursively through its items, a project of the first kind yields
	/// nothing, and every other project is yielded. The first test is an exact string match, while
	/// the second ignores case.
	/// </summary>
	public class ProjectEnumerator
	{
		private DTE m_DTE;

		public ProjectEnumerator(DTE dte)
		{
			m_DTE = dte;
		}

		private IEnumerable<EnvDTE.Project> EnumerateNested(EnvDTE.Project project)
		{
			if (project.Kind.Equals("{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}"))
				yield break;

			if (project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
			{
				foreach (ProjectItem item in project.ProjectItems)
				{
					EnvDTE.Project nested = null;
					// Items whose Object throws or is not a project are skipped.
					try { nested = item.Object as EnvDTE.Project; }
					catch { }

					if (nested == null)
						continue;

					foreach (var p in EnumerateNested(nested))
						yield return p;
				}
			}
			else
				yield return project;
		}

		public IEnumerable<EnvDTE.Project> Projects
		{
			get
			{
				// The count is read once, and the collection is one-based, hence Item(i + 1). A
				// project that fails to load is skipped rather than ending the enumeration.
				int count = m_DTE.Solution.Projects.Count;
				for (int i = 0; i < count; i++)
				{
					EnvDTE.Project project = null;
					try { project = m_DTE.Solution.Projects.Item(i + 1); }
					catch { }

					if (project == null)
						continue;

					foreach (var p in EnumerateNested(project))
						yield return p;
				}
			}
		}
	}

	/// <summary>
	/// Line numbers are zero-based, as in the IVsTextLines buffer it edits through.
	/// </summary>
	private class OpenedTextViewDocument : IEditableDocument
	{
		IVsTextView m_Wrapped;
		readonly IVsTextLines m_Buffer;

		public OpenedTextViewDocument(IVsTextView wrapped)
		{
			m_Wrapped = wrapped;
			m_Wrapped.GetBuffer(out m_Buffer);
		}

		/// <summary>
		/// Lines are joined with CRLF whatever line breaks the buffer itself uses.
		/// </summary>
		public string GetText()
		{
			return string.Join("\r\n", SpanConverter.GetLines(m_Buffer));
		}

		public string[] GetLines()
		{
			return SpanConverter.GetLines(m_Buffer);
		}

		/// <summary>
		/// The length lookup gives the line's text without its line break, and both calls throw on
		/// a failing HRESULT, such as a line outside the buffer.
		/// </summary>
		public string GetLine(int lineNumber)
		{
			ErrorHandler.ThrowOnFailure(m_Buffer.GetLengthOfLine(lineNumber, out int len));
			ErrorHandler.ThrowOnFailure(m_Buffer.GetLineText(lineNumber, 0, lineNumber, len, out var res));
			return res;
		}

		public void ReplaceLine(int lineNumber, string newText)
		{
			TextLinesHelper.ReplaceLines(m_Buffer, lineNumber, new[] { newText }, 0, null);
		}

		/// <summary>
		/// The length lookup only throws for a line outside the buffer. The start and end
		/// coordinates are equal, so nothing is removed.
		/// </summary>
		public void InsertAtLine(int beforeLine, string newText)
		{
			// The text goes in at the start of the given line, before its existing content.
			ErrorHandler.ThrowOnFailure(m_Buffer.GetLengthOfLine(beforeLine, out _));
			var sourcePosition = new SourceCoordinates(beforeLine, 0);
			SpanConverter.ReplaceFragment(m_Buffer, sourcePosition, sourcePosition, newText);
		}

		/// <summary>
		/// Replaces the line's content from column 0 to its end and keeps the line break: a line
		/// "abc" becomes just newText.
		/// </summary>
		public void InsertLine(int line, string newText)
		{
			ErrorHandler.ThrowOnFailure(m_Buffer.GetLengthOfLine(line, out var position));
			SpanConverter.ReplaceFragment(m_Buffer,
				new SourceCoordinates(line, 0),
				new SourceCoordinates(line, position), newText);
		}

		public void ReplaceLines(int startLineNumber, int numLines, string[] newLines)
		{
			string lineBreakType = TextLinesHelper.GetLineBreak(m_Buffer, startLineNumber) ?? "\r\n";
			ErrorHandler.ThrowOnFailure(m_Buffer.GetLengthOfLine(startLineNumber + numLines - 1, out var position));

			SpanConverter.ReplaceFragment(m_Buffer,
				new SourceCoordinates(startLineNumber, 0),
				new SourceCoordinates(startLineNumber + numLines - 1, position), string.Join(lineBreakType, newLines));
		}

		/// <summary>
		/// Throws when the buffer cannot persist itself. The new name and the cancel flag from
		/// SaveDocData are ignored.
		/// </summary>
		public void Save()
		{
			var pdd = m_Buffer as IVsPersistDocData ?? throw new Exception("Failed to save open document");
			pdd.SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out var newName, out var saveCanceled);
		}
	}

	private class SolutionConfigurationWrapper : ISolutionConfiguration
	{
		private SolutionConfiguration m_Configuration;

		/// <summary>
		/// The platform is null when the configuration is not a SolutionConfiguration2.
		/// </summary>
		public ConfigurationKey Key => new ConfigurationKey(m_Configuration.Name, (m_Configuration as SolutionConfiguration2)?.PlatformName);

		public SolutionConfigurationWrapper(SolutionConfiguration configuration)
		{
			m_Configuration = configuration;
		}

		public void Delete()
		{
			m_Configuration.Delete();
		}

		public void Activate2()
		{
			m_Configuration.Activate();
		}
	}

	/// <summary>
	/// Registers with the writer on construction and unregisters on the main thread when disposed,
	/// driving the writer's show and hide rules. WriteLine only buffers text for the next flush.
	/// </summary>
	private class OutputPaneScope : IOutputPane, IDisposable
	{
		private readonly OutputPaneWriter m_Pane;

		public OutputPaneScope(bool focus, OutputPaneWriter pane)
		{
			m_Pane = pane;
			m_Pane.StartPanel(this, focus);
		}

		public void ActivateOnUiThread()
		{
			PopupServices.RunOnMainThread(() => m_Pane.ActivateGui());
		}

		public void Dispose()
		{
			PopupServices.RunOnMainThread(() => m_Pane.EndPanel(this));
		}

		public void WriteLine(string text)
		{
			m_Pane.Print(text, true);
		}
	}

	/// <summary>
	/// Disables every enabled breakpoint on the main thread and remembers those, so Dispose
	/// re-enables only them. Breakpoints that were already disabled stay disabled.
	/// </summary>
	private class BreakpointSuspension : IDisposable
	{
		List<EnvDTE.Breakpoint> Disabled;
		bool isDisposed;

		public BreakpointSuspension(IdePackageHost core)
		{
			Disabled = new List<EnvDTE.Breakpoint>();
			PopupServices.RunOnMainThread(() =>
			{
				// If Dispose ran first, for example while the disabling callback was still waiting
				// for the main thread, nothing is disabled.
				if (isDisposed)
					return;

				try
				{
					foreach (EnvDTE.Breakpoint b in core.Dte.Debugger.Breakpoints)
						if (b.Enabled)
						{
							Disabled.Add(b);
							b.Enabled = false;
						}
				}
				catch { }
			});
		}

		public void Dispose()
		{
			PopupServices.RunOnMainThread(PerformDispose);
		}

		void PerformDispose()
		{
			isDisposed = true;
			foreach (EnvDTE.Breakpoint b in Disabled)
			{
				try { b.Enabled = true; }
				catch { }
			}
		}
	}

	/// <summary>
	/// Drives the shell's disassembly window through reflection on the object created in
	/// OpenToolWindow, and uses the session that was active at construction for code contexts.
	/// </summary>
	private class DisassemblyWindowHost : IDisassemblyWindow
	{
		private IdePackageHost m_Core;
		private object m_WrappedObject;
		private readonly DebugSessionWrapper m_Session;

		/// <summary>
		/// Compares each DTE window's ObjectKind with a fixed GUID, so Show2 skips the Show call
		/// when such a window is already visible.
		/// </summary>
		private bool IsDisassemblyWindowVisible()
		{
			foreach (EnvDTE.Window w in m_Core.Dte.Windows)
			{
				if (w.ObjectKind == "{CF577B8C-4134-11D2-83E5-00C04F9902C1}" && w.Visible)
					return true;
			}
			return false;
		}

		public DisassemblyWindowHost(object wrappedObject, DebuggerIntegration owner)
		{
			m_Core = owner.m_Core;
			m_WrappedObject = wrappedObject;
			// Construction throws when no session is active.
			m_Session = owner.sessionManager.ActiveSession ?? throw new Exception("Unable to locate the current session wrapper");
		}

		public void Show2()
		{
			if (IsDisassemblyWindowVisible())
				return;

			(m_WrappedObject.GetType().GetMethod("Show", new Type[] { typeof(int), typeof(int) })
				?? throw new Exception("Failed to find the Show() method"))
				.Invoke(m_WrappedObject, new object[] { 1, 0 });
		}

		/// <summary>
		/// Builds a code context for the address and calls FindCodeContext with a one-element array
		/// of the element type its second parameter expects. A result of 0 returns without showing
		/// anything; otherwise ShowCodeContext is called. Missing methods throw.
		/// </summary>
		public void ShowAddress(ulong address)
		{
			var ctx = new VsExpressionCodeContext(m_Session, address, null, null, default(AddressRange));
			var findCodeContextMethod = m_WrappedObject.GetType().GetMethod("FindCodeContext")
				?? throw new Exception("Failed to find the FindCodeContext() method");
			var codeContexts = Array.CreateInstance(findCodeContextMethod.GetParameters()[1].ParameterType.GetElementType(), 1);

			object[] args = { ctx, codeContexts, 1, 0 };
			if ((int)findCodeContextMethod.Invoke(m_WrappedObject, args) == 0)
				return;

			(m_WrappedObject.GetType().GetMethod("ShowCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method"))
				.Invoke(m_WrappedObject, new object[] { ctx, 1 });
		}
	}

	private class TerminalReconnectScope : IDisposable
	{
		private IdePackageHost m_Core;

		public TerminalReconnectScope(IdePackageHost core)
		{
			m_Core = core;
		}

		/// <summary>
		/// Reconnection runs on the main thread and creates the raw terminal's model if needed
		/// before calling Reconnect.
		/// </summary>
		public void Dispose()
		{
			PopupServices.RunOnMainThread(Reconnect);
		}

		private void Reconnect()
		{
			m_Core.rawTerminalWindow.GetOrCreateModel(RawTerminalActivationReason.Reconnect, (ToolWindowHost<LowLevelTerminalModel> model) => model.InnerControl.InnerController.Reconnect(true, 0));
		}
	}

	/// <summary>
	/// When a top-level window of the GUI service opens while the shell is not modal, Visual
	/// Studio's modeless mode is disabled and the change is remembered. When the top-level window
	/// becomes null, it is re-enabled. The controller also forwards GUI service logging to
	/// diagnostics and supplies the owner window for dialogs.
	/// </summary>
	private class ModelessModeController
	{
		private readonly DebuggerIntegration m_Owner;
		private readonly IVsUIShell m_UIShell;
		private readonly IVsShell m_Shell;
		private bool isModelessDisabled;

		public ModelessModeController(DebuggerIntegration owner)
		{
			m_Owner = owner;
			m_UIShell = owner.m_Package.GetService<SVsUIShell, IVsUIShell>();
			m_Shell = owner.m_Package.GetService<SVsShell, IVsShell>();

			if (PopupServices.GetGuiService() is GUIService guiService)
				guiService.LocateMainApplicationWindow += OnLocateMainApplicationWindow;

			PopupServices.GetGuiService().OutputDebugLine += Diagnostics2.Default2.Log;
			PopupServices.GetGuiService().OutputExceptionLog += Diagnostics2.Default2.LogException;
			PopupServices.GetGuiService().TopLevelWindowChanged += OnTopLevelWindowChanged;
		}

		/// <summary>
		/// A failed property read counts as not modal.
		/// </summary>
		bool IsModal()
		{
			object state;
			const int FALSE = 0;
			const int ShellModalStatePropertyId = (int)__VSSPROPID4.VSSPROPID_IsModal;

			return ErrorHandler.Succeeded(m_Shell.GetProperty(ShellModalStatePropertyId, out state)) && Convert.ToInt32(state) != FALSE;
		}

		/// <summary>
		/// Events arriving off the main thread are ignored. A new window opening while the shell is
		/// already modal leaves modeless mode untouched.
		/// </summary>
		private void OnTopLevelWindowChanged(object sender, TopLevelWindowChangedEventArgs e)
		{
			if (!m_Owner.IsMainThread)
				return;

			if (e.TopLevelWindow != null && e.Operation == WindowOperation.ON && !isModelessDisabled)
			{
				if (!IsModal())
				{
					(PopupServices.GetGuiService() as GUIService)?.LogWindowRelatedLine("Modeless mode ON");
					m_UIShell.EnableModeless(0);
					isModelessDisabled = true;
					return;
				}
			}
			else if (e.TopLevelWindow == null && isModelessDisabled)
			{
				(PopupServices.GetGuiService() as GUIService)?.LogWindowRelatedLine("Modeless mode OFF");
				RestoreModeless();
			}
		}

		/// <summary>
		/// Re-enables at most five times, stopping as soon as the shell no longer reports a modal
		/// state.
		/// </summary>
		void RestoreModeless()
		{
			for (int i = 0; i < 5; i++)
			{
				m_UIShell.EnableModeless(1);
				isModelessDisabled = false;
				if (!IsModal())
					return;
			}
		}

		/// <summary>
		/// The dialog owner handle is supplied only on the main thread; elsewhere e.Window is left
		/// unchanged.
		/// </summary>
		private void OnLocateMainApplicationWindow(object sender, LocateMainApplicationWindowEventArgs e)
		{
			if (m_Owner.IsMainThread)
				m_UIShell.GetDialogOwnerHwnd(out e.Window);
		}
	}

	/// <summary>
	/// One-shot watcher: the first OnBuildDone unsubscribes it, and the callback runs only when
	/// LastBuildInfo is 0, meaning no project failed to build.
	/// </summary>
	class BuildCompletionWatcher
	{
		Action Callback;
		DTE m_VS;
		BuildEvents m_EventsObject;

		public BuildCompletionWatcher(DTE vs, Action callback)
		{
			m_VS = vs;
			Callback = callback;
		}

		public void Subscribe()
		{
			m_EventsObject = m_VS.Events.BuildEvents;
			m_EventsObject.OnBuildDone += OnBuildFinished;
		}

		void OnBuildFinished(vsBuildScope Scope, vsBuildAction Action)
		{
			// The null check makes a late event after Unsubscribe, or a second event, do nothing.
			if (m_EventsObject == null)
				return;

			m_EventsObject.OnBuildDone -= OnBuildFinished;
			m_EventsObject = null;

			if (m_VS.Solution.SolutionBuild.LastBuildInfo == 0)
				Callback?.Invoke();
		}

		public void Unsubscribe()
		{
			m_EventsObject.OnBuildDone -= OnBuildFinished;
			m_EventsObject = null;
		}
	}

	private class DteSolutionHost : ISolutionHost
	{
		private DebuggerIntegration m_Backend;

		private IdePackageHost m_Core => m_Backend.m_Core;

		public DteSolutionHost(DebuggerIntegration backend)
		{
			m_Backend = backend;
		}

		/// <summary>
		/// When requested, collects the project names the active configuration does not build, and
		/// any error while reading them leaves the set partly filled. The method is an iterator, so
		/// this runs at the first MoveNext. Projects are compared by UniqueName, and projects whose
		/// wrapper throws are skipped.
		/// </summary>
		public IEnumerable<IVCProject> EnumerateProjects(bool skipProjectsExcludedFromBuild = false)
		{
			HashSet<string> excluded = null;
			try
			{
				if (skipProjectsExcludedFromBuild)
				{
					excluded = new HashSet<string>();
					foreach (SolutionContext ctx in m_Core.Dte.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts)
					{
						try
						{
							if (!ctx.ShouldBuild)
								excluded.Add(ctx.ProjectName);
						}
						catch { }
					}
				}
			}
			catch { }

			foreach (EnvDTE.Project p in new ProjectEnumerator(m_Core.Dte).Projects)
			{
				IVCProject result = null;
				try
				{
					if (excluded?.Contains(p.UniqueName) == true)
						continue;

					result = new IdePackageHost.VCProjectWrapper(m_Core, p);
				}
				catch { }

				if (result == null)
					continue;

				yield return result;
			}
		}

		public string SolutionDirectory => Path.GetDirectoryName(m_Core.Dte.Solution.FullName);

		public string SolutionFilePath => m_Core.Dte.Solution.FullName;

		public ConfigurationKey[] ConfigurationList => m_Core.Dte.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>().Select(c => new ConfigurationKey(c.Name, c.PlatformName)).ToArray();

		/// <summary>
		/// A key with neither configuration nor platform returns the active configuration. A null
		/// platform matches by name alone, so ("Debug", null) returns the first Debug configuration
		/// on any platform. No match, or any exception, returns null.
		/// </summary>
		public ISolutionConfiguration FindConfiguration(ConfigurationKey key)
		{
			try
			{
				if (key.Platform == null && key.Configuration == null)
					return new SolutionConfigurationWrapper(m_Core.Dte.Solution.SolutionBuild.ActiveConfiguration);

				var cfg = m_Core.Dte.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>()
					.FirstOrDefault(c => c.Name == key.Configuration && (key.Platform == null || c.PlatformName == key.Platform));
				if (cfg == null)
					return null;

				return new SolutionConfigurationWrapper(cfg);
			}
			catch
			{
				return null;
			}
		}

		public void ApplyConfigurationTo(ConfigurationKey entry, IVCProject firstProject, bool firstOnly, out bool allApplied)
		{
			DteHelpers.ApplyActiveSolutionContext(m_Core.Dte.Solution, firstProject, entry.Configuration, entry.Platform, firstOnly, out allApplied);
		}

		/// <summary>
		/// Output groups are always set. With activateConfiguration, the configuration with the
		/// active configuration's name and the given platform is activated, if one exists.
		/// </summary>
		public void ActivateConfiguration(string platformName, IEnumerable<string> outputGroups, bool activateConfiguration)
		{
			new SolutionConfigurationsEditor(m_Core, false).SetOutputGroups(platformName, outputGroups);
			if (activateConfiguration)
			{
				var dte = m_Core.Dte;
				var name = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
				foreach (SolutionConfiguration2 cfg in dte.Solution.SolutionBuild.SolutionConfigurations)
					if (cfg.Name == name && cfg.PlatformName == platformName)
					{
						cfg.Activate();
						return;
					}
			}
		}

		/// <summary>
		/// Paths are compared after full-path normalisation and lowercasing, so a project already
		/// in the solution is reused rather than added twice. The result is null when the project
		/// object is not an IVCProjectObject.
		/// </summary>
		public IProjectAdapter AddProjectFromFile(string projectPath)
		{
			string normalizedPath = Path.GetFullPath(projectPath).ToLower();
			EnvDTE.Project prj = null;
			try
			{
				prj = new ProjectEnumerator(m_Core.Dte).Projects.FirstOrDefault(p => Path.GetFullPath(p.FullName).ToLower() == normalizedPath);
			}
			catch { }

			if (prj == null)
				prj = m_Core.Dte.Solution.AddFromFile(projectPath, false);

			return (prj.Object as IVCProjectObject)?.ProjectAdapter;
		}

		/// <summary>
		/// The watcher subscribes before Build(false), which does not wait, so completion arrives
		/// through the build event. If Build throws, the watcher unsubscribes before the exception
		/// propagates and the callback does not run.
		/// </summary>
		public void BuildSolution(Action onFinish)
		{
			m_Core.Dte.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();

			BuildCompletionWatcher watcher = new BuildCompletionWatcher(m_Core.Dte, onFinish);
			watcher.Subscribe();
			try
			{
				m_Core.Dte.Solution.SolutionBuild.Build(false);
			}
			catch
			{
				watcher.Unsubscribe();
				throw;
			}
		}

		/// <summary>
		/// Delegates the file lists to DteHelpers.Compile and returns its result.
		/// </summary>
		public bool ApplyFileFilters(string[] ClCppFiles, string[] ClNonCppFiles, string[] ResourceFiles, string[] ProjectReferences)
		{
			return DteHelpers.Compile(m_Core.Dte, ClCppFiles, ClNonCppFiles, ResourceFiles, ProjectReferences, false, null);
		}
	}
}
