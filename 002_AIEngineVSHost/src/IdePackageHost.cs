/*
 * Builds the IDE-side package host. The constructor does the setup in a fixed order: an activation
 * check, build-log and build-manager hooks, debugger and editor integration, capture of the GUI
 * thread's synchronization context, settings-driven options, command handlers, the shell host and
 * finally the AI coding engine with its service profiles. InitializeUi is meant to be called after
 * construction: it sets up tool windows and applies the current startup project. The static fields
 * (the pending C++ invalidation flag, debugEngineRegistered and inlineBuilder) are shared by every
 * instance in the process, so a request or registration made through one instance affects the
 * next. The result of the activation check is held during construction and applied near the end.
 */
using BSPEngine;
using CommonAIClients;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Services;
using DravidorAICodingEngine.GUI.ToolWindows;
using DravidorDevGUI;
using DravidorDevGUI.Search;
using DravidorDevGUI.Terminal;
using DravidorDevGUI.Terminal.LowLevel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.VSPackage;
using VisualGDB.WPF;
using VisualGDB.WPF.IntegrationTests;

internal partial class IdePackageHost : PackageBase, IDisposable
{
	/// <summary>
	/// Set by RequestCppConfigurationInvalidation and read only by the constructor, which clears it
	/// and invalidates the C++ configuration once. A request made before any instance exists is
	/// therefore honoured by the next instance built.
	/// </summary>
	private static bool invalidateCppConfigurationPending;

	private FeatureFlags featureFlags;

	private ToolWindowRegistration<CombinedOutputToolControl.ControllerImpl, CombinedConsoleToolWindow, ConsoleActivationReason> combinedConsoleWindow;

	internal ToolWindowRegistration<GDBSessionToolControl.ModelImpl, GDBSessionToolWindow, GDBSessionActivationReason> gdbSessionWindow;

	internal ToolWindowControl<SshConsoleControl, SSHChannelToolWindow, SSHConsoleActivationReason> sshConsoleWindow;

	private ToolWindowControl<DiagnosticsToolControl, DiagnosticsToolWindow, ToolWindowActivationReason> diagnosticsWindow;

	internal ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl, EmbeddedRegistersToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersActivationReason> hardwareRegistersWindow;

	private ToolWindowControl<LogCatControl, LogCatToolWindow, ToolWindowActivationReason> logCatWindow;

	private ToolWindowControl<AndroidFileControl, AndroidFileManagerToolWindow, ToolWindowActivationReason> androidFileManagerWindow;

	internal ToolWindowRegistration<LowLevelTerminalToolControl.ModelImpl, VisualGDB.VSPackage.RawTerminalToolWindow, RawTerminalActivationReason> rawTerminalWindow;

	internal ToolWindowControl<MemoryExplorerToolControl, MemoryExplorerToolWindow, MemoryExplorerActivationReason> memoryExplorerWindow;

	private ToolWindowControl<ProfilerControl, ProfilerToolWindow, ProfilerActivationReason> profilerWindow;

	internal ToolWindowControl<RealTimeWatchToolControl, RealTimeWatchToolWindow, RealTimeWatchActivationReason> realTimeWatchWindow;

	private ToolWindowControl<IntegrationTestStatusToolControl, EmbeddedIntegrationTestToolWindow, IntegrationTestActivationReason> integrationTestWindow;

	internal ToolWindowControl<ChronometerToolControl, ChronometerToolWindow, ChronometerActivationReason> chronometerWindow;

	internal ToolWindowControl<CoverageReportsToolControl, CodeCoverageToolWindow, CodeCoverageActivationReason> codeCoverageWindow;

	internal ToolWindowControl<LiveTracingToolControl, LiveTracingToolWindow, HardwareTracingActivationReason> liveTracingWindow;

	internal ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebugToolControl, CMakeDebuggerToolWindow, CMakeDebuggerActivationReason> cmakeDebuggerWindow;

	internal ToolWindowRegistration<XSCTSessionToolControl.ControllerImpl, XSCTSessionToolWindow, ToolWindowActivationReason> xsctSessionWindow;

	internal ToolWindowControl<PIODebuggerToolControl, PIODebuggerToolWindow, PIODebuggerActivationReason> pioDebuggerWindow;

	internal ToolWindowControl<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason> profilingReportsWindow;

	internal ToolWindowControl<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason> visualWatchWindow;

	internal ToolWindowControl<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason> liveWatchWindow;

	internal ToolWindowControl<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, ToolWindowActivationReason> advancedBuildLogWindow;

	internal ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl, CodeExplorerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerActivationReason> codeExplorerWindow;

	private ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl, CodeExplorerDetailsToolWindow, ToolWindowActivationReason> codeExplorerDetailsWindow;

	private ToolWindowControl<ClangIntellISenseDiagnosticsToolControl, CppEngineStatusToolWindow, ToolWindowActivationReason> cppEngineStatusWindow;

	internal ToolWindowRegistration<SymbolResultsToolWindow.ModelImpl, FindSymbolResultsToolWindow, SymbolSearchActivation.ActivationReason> findSymbolResultsWindow;

	private ToolWindowControl<PreprocessorLensControl2, PreprocessorLensToolWindow, ToolWindowActivationReason> preprocessorLensWindow;

	internal ToolWindowControl<TracePointsToolControl, TracepointListWindow, SoftwareTracingActivationReason> tracepointListWindow;

	internal ToolWindowControl<TraceDataToolControl, TraceDataWindow, SoftwareTracingActivationReason> traceDataWindow;

	internal ToolWindowRegistration<SmartTerminalToolWindow.ModelImpl, SmartTerminalToolWindowObject, ToolWindowActivationReason> smartTerminalWindow;

	internal ToolWindowRegistration<DravidorAICodingEngine.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl, AISessionToolWindowObject, ToolWindowActivationReason> aiSessionWindow;

	internal ToolWindowRegistration<DravidorAICodingEngine.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl, AIContextToolWindowObject, ToolWindowActivationReason> aiContextWindow;

	internal ToolWindowRegistration<AIDiagnosticsToolWindow.ViewModel, AIDiagnosticsToolWindowObject, ToolWindowActivationReason> aiDiagnosticsWindow;

	/// <summary>
	/// Created first in the constructor. RegisteredItems exposes this same list, so enumerating it
	/// while items are being added throws InvalidOperationException.
	/// </summary>
	private List<RegisteredItem> registeredItems;

	private ProjectSpecificCommand projectSpecificCommand;

	/// <summary>
	/// Captured on the thread that runs the constructor. PackageServices receives it so that work
	/// can be posted back to that thread.
	/// </summary>
	private SynchronizationContext guiSyncContext;

	private BuildManagerWatcher buildManagerWatcher;

	public readonly BuildLog Log;

	public readonly DebuggerIntegration Debugger;

	public readonly EditorEventHandler EditorEvents;

	private readonly CustomShortcutProvider shortcutProvider;

	internal readonly CommandHandlers commandHandlers;

	public readonly AiEngine CodingEngine;

	private ShellHost shellHost;

	internal readonly ClangLanguageProvider languageProvider;

	internal readonly PackageServices Services;

	/// <summary>
	/// Static, so the debug engine is registered at most once per AppDomain, however many hosts are
	/// built.
	/// </summary>
	private static bool debugEngineRegistered;

	/// <summary>
	/// Static and reassigned by every constructor that has the inline builder enabled. If
	/// construction throws, the earlier instance stays in place.
	/// </summary>
	private static InlineBuilder inlineBuilder;

	private SessionState sessionState;

	private WorkspaceState workspaceState;

	private int stateCounter;

	private ProjectWatcher projectWatcher;

	internal AddLiveVariableCmd addLiveVariableCommand;

	internal AddVisualWatch addVisualWatchCommand;

	internal StepOverInterrupts stepOverInterruptsCommand;

	internal RestartEmbeddedDevice restartEmbeddedDeviceCommand;

	/// <summary>
	/// Stays null when the configured deadlock check timeout is 0.
	/// </summary>
	private readonly DeadlockDetector deadlockDetector;

	private int activationCounter;

	internal int updateCounter;

	public DTE Dte => m_DTE;

	/// <summary>
	/// Has no effect on a host that is already constructed; only the next constructor run acts on
	/// the flag.
	/// </summary>
	public static void RequestCppConfigurationInvalidation()
	{
		invalidateCppConfigurationPending = true;
	}

	internal IEnumerable<RegisteredItem> RegisteredItems => registeredItems;

	/// <summary>
	/// Builds the prompt text at runtime by filling a 79-character array out of order, then returns
	/// it as a new string on each read. CheckActivation passes it to ErrorReporter.j1 in the
	/// activation-key path.
	/// </summary>
	private static string ActivationPromptText
	{
		get
		{
			char[] s = new char[79];
			s[68] = 'e';
			s[66] = ' ';
			s[43] = 'n';
			s[9] = ' ';
			s[70] = 's';
			s[29] = 'G';
			s[37] = 'y';
			s[62] = ' ';
			s[51] = 't';
			s[76] = 'o';
			s[13] = ' ';
			s[58] = 't';
			s[5] = ' ';
			s[71] = 'i';
			s[3] = 'n';
			s[47] = 'o';
			s[56] = 'e';
			s[4] = 'k';
			s[34] = 'D';
			s[72] = 'o';
			s[35] = 'o';
			s[69] = 'r';
			s[59] = 'h';
			s[7] = 'o';
			s[15] = 'p';
			s[19] = 'i';
			s[64] = 'e';
			s[17] = 'a';
			s[52] = 'i';
			s[61] = 's';
			s[23] = 'V';
			s[39] = 'u';
			s[27] = 'a';
			s[20] = 'n';
			s[16] = 'd';
			s[57] = ' ';
			s[50] = 'c';
			s[41] = 'w';
			s[75] = 'n';
			s[31] = 'B';
			s[10] = 'f';
			s[22] = ' ';
			s[54] = 'a';
			s[18] = 't';
			s[36] = ' ';
			s[28] = 'l';
			s[12] = 'r';
			s[77] = 'w';
			s[74] = ' ';
			s[73] = 'n';
			s[67] = 'v';
			s[2] = 'a';
			s[42] = 'a';
			s[44] = 't';
			s[14] = 'u';
			s[30] = 'D';
			s[33] = ' ';
			s[60] = 'i';
			s[78] = '?';
			s[45] = ' ';
			s[55] = 't';
			s[1] = 'h';
			s[53] = 'v';
			s[8] = 'u';
			s[63] = 'n';
			s[6] = 'y';
			s[11] = 'o';
			s[26] = 'u';
			s[21] = 'g';
			s[0] = 'T';
			s[65] = 'w';
			s[25] = 's';
			s[46] = 't';
			s[38] = 'o';
			s[49] = 'a';
			s[32] = '.';
			s[48] = ' ';
			s[24] = 'i';
			s[40] = ' ';
			return new string(s);
		}
	}

	/// <summary>
	/// Builds a 62-character prompt in the same way. It is used only in the trial branch of
	/// CheckActivation.
	/// </summary>
	private static string TrialPromptText
	{
		get
		{
			char[] s = new char[62];
			s[59] = 'i';
			s[9] = 'a';
			s[24] = ' ';
			s[0] = 'Y';
			s[61] = '?';
			s[16] = 'r';
			s[46] = 'n';
			s[21] = 'k';
			s[5] = 'V';
			s[43] = ' ';
			s[13] = 'B';
			s[30] = 'v';
			s[49] = 't';
			s[38] = 'o';
			s[35] = '.';
			s[17] = 'i';
			s[45] = 'a';
			s[33] = 'i';
			s[22] = 'e';
			s[2] = 'u';
			s[4] = ' ';
			s[31] = 'a';
			s[14] = ' ';
			s[52] = 'r';
			s[56] = 'i';
			s[11] = 'G';
			s[39] = ' ';
			s[48] = ' ';
			s[41] = 'o';
			s[60] = 't';
			s[20] = ' ';
			s[53] = 'e';
			s[1] = 'o';
			s[57] = 'r';
			s[29] = 'n';
			s[18] = 'a';
			s[58] = ' ';
			s[37] = 'D';
			s[12] = 'D';
			s[15] = 't';
			s[6] = 'i';
			s[28] = 'i';
			s[19] = 'l';
			s[10] = 'l';
			s[42] = 'u';
			s[8] = 'u';
			s[54] = 'p';
			s[47] = 't';
			s[23] = 'y';
			s[27] = ' ';
			s[40] = 'y';
			s[55] = 'a';
			s[25] = 'i';
			s[3] = 'r';
			s[51] = ' ';
			s[26] = 's';
			s[32] = 'l';
			s[36] = ' ';
			s[44] = 'w';
			s[7] = 's';
			s[50] = 'o';
			s[34] = 'd';
			return new string(s);
		}
	}

	/// <summary>
	/// Returns either null or a string whose first character is 'w' or 'e'; the constructor passes
	/// any non-null result to fk.a. The FloatingMode value comes from the current user's settings
	/// key, and a missing key or a non-integer value counts as 0. A nonzero FloatingMode, or either
	/// of the first two checks returning true, returns null at once. When mh5.b() holds, cj.b() is
	/// consulted unless the activation-key path clears the flag. Otherwise the trial path may run
	/// instead.
	/// </summary>
	private string CheckActivation()
	{
		string text = null;
		cj1 cj = new cj1();
		// Read before the early return but used only by the trial branch below.
		DateTime t = mh5.i();
		string s = "SOFTWARE\\Dravidor\\VisualGDB\\Settings";
		int valueOrDefault = ((Registry.CurrentUser.OpenSubKey(s)?.GetValue("FloatingMode")) as int?).GetValueOrDefault();
		if (r44.c.a() || vx4.f.h() || valueOrDefault != 0)
		{
			return text;
		}
		if (mh5.b())
		{
			string text2 = PopupServices.f2();
			bool flag = true;
			// The empty catch leaves flag at whatever value it had when the exception was thrown,
			// which is normally true. A failing file or registry check therefore still lets cj.b()
			// run.
			try
			{
				if (valueOrDefault != 0)
				{
					flag = true;
				}
				else if (!PopupServices.p2.h_2() && !PopupServices.p2.g_2() && File.Exists(Path.Combine(text2, "activation.key")) && !ErrorReporter.j1(ActivationPromptText))
				{
					flag = false;
				}
			}
			catch
			{
			}
			if (flag)
			{
				string text3 = cj.b();
				if (text3 != null && (text3[0] == 'w' || text3[0] == 'e'))
				{
					text = text3;
				}
			}
		}
		else if (t != DateTime.MinValue && !mh5.k && text == null && (PopupServices.p2.h_2() || ErrorReporter.j1(TrialPromptText)))
		{
			// b2 is a number of days counted from now. For example, b2 = 30 stores the current
			// local time plus 30 days through mh5.a. A non-null b is applied through fk.a before
			// vx4.f.s(null) runs.
			vx4.f.j(out var b, out var b2, null);
			if (b != null)
			{
				fk.a(b);
			}
			vx4.f.s(null);
			mh5.a(DateTime.Now.AddDays(b2));
		}
		return text;
	}

	public IGenericIDEWithGUI Ide => shellHost;

	/// <summary>
	/// The order of steps matters. shellHost must exist before the AI engine is built, because the
	/// engine receives Ide, which returns shellHost. Any exception thrown before the AI block
	/// aborts construction, while failures in the registry, inline-builder and AI blocks are
	/// caught.
	/// </summary>
	public IdePackageHost(DTE dte, VisualGDBPackageCommon package, sx3 services)
		: base(dte, package)
	{
		registeredItems = new List<RegisteredItem>();
		Log = new BuildLog();
		// Runs before the other setup, but its result is only applied at the end, through fk.a,
		// after settings and language services are in place.
		string text = CheckActivation();
		gp5.g();
		ll2.j();
		// If the version text does not parse, majorVersion stays 0 and Android tool detection
		// below is skipped.
		int.TryParse(xt3.v1(m_DTE.Version, '.', null), out var majorVersion);
		// Construction stops here with an exception when the solution build manager service is
		// unavailable.
		IVsSolutionBuildManager vsSolutionBuildManager = package.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager>() ?? throw new Exception("Could not get solution build manager");
		this.buildManagerWatcher = new BuildManagerWatcher(vsSolutionBuildManager, this);
		base.m_Package.ProjectLoadMonitor.b_2 += new Action(Log.k);
		this.Debugger = new DebuggerIntegration(package, this, services);
		this.EditorEvents = new EditorEventHandler(this);
		this.shortcutProvider = new CustomShortcutProvider(this.EditorEvents, this);
		g85.z2 = "VisualGDB";
		// The handler stays attached to the whole AppDomain. See ResolveAssembly for which names
		// it answers.
		AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		// Creating a WinForms control installs a WinForms synchronization context on the current
		// thread, and that context outlives the disposed control. If the constructor runs off a UI
		// thread, Current is null and construction throws.
		using (Control control = new Control())
		{
			control.CreateControl();
			guiSyncContext = SynchronizationContext.Current;
			if (guiSyncContext == null)
			{
				throw new Exception("Cannot get synchronization context of the GUI thread");
			}
		}
		Services = new PackageServices(guiSyncContext);
		// The variable is set for this process and is inherited by child processes started later.
		if (Environment.Version.Major < 4)
		{
			Environment.SetEnvironmentVariable("VISUALGDB_PRE_DOTNET4", "1");
		}
		if (PopupServices.p2.q1().Common.Other.DeadlockCheckTimeout != 0)
		{
			deadlockDetector = new DeadlockDetector();
		}
		// Every failure in this block is swallowed. A workaround error is only reported, so
		// construction continues either way.
		try
		{
			RegistryKey registryKey = PopupServices.r2(true);
			PopupServices.g4(null, true)?.SetValue("Loaded", 1);
			// Only a nonzero integer value in that key disables the workaround. A missing key or a
			// non-integer value leaves it enabled.
			bool workaroundsDisabled = registryKey != null && registryKey.GetValue("DisableVAXWorkarounds") is int disableValue && disableValue != 0;
			if (!workaroundsDisabled)
			{
				string workaroundError = nt2.e().d(m_DTE, m_DTE.MainWindow.HWnd);
				if (workaroundError != null)
				{
					ErrorReporter.b("Failed to install a workaround for VAX compatibility issues: " + workaroundError);
				}
			}
		}
		catch
		{
		}
		CheckEnvironmentVariables();
		PopupServices.p2.q1().UpdateVSEnvironment();
		// The setting is read by reflection and unboxed to int. A missing field gives a
		// NullReferenceException, and a non-int field gives an InvalidCastException.
		c52.m7 = (int)PopupServices.p2.q1().Common.Debug.GetType().GetField("MinimalPauseBetweenResumeAndBreakIn").GetValue(PopupServices.p2.q1().Common.Debug);
		// If the launch patcher is disabled when the first host is built, a later host built with
		// it enabled still registers, because the static flag was never set.
		if (!debugEngineRegistered && m_DTE != null && PopupServices.p2.q1().Common.Debug.EnableLaunchPatcher)
		{
			RegisterDebugEngine();
			debugEngineRegistered = true;
		}
		projectWatcher = new ProjectWatcher(this);
		base.m_Package.DocumentManager.p();
		base.m_Package.RegisterLanguageServices(dte);
		base.m_Package.CheckoutFeaturesAndShowWelcomeMessages();
		using (Diagnostics2.u.d("Checking fonts/colors", -1))
		{
			base.m_Package.EnsureAllFontsAndColorsItemsExist(m_DTE);
		}
		// Clears the flag before invalidating, so the request is consumed exactly once even when
		// no C++ language service instance is returned.
		if (invalidateCppConfigurationPending)
		{
			invalidateCppConfigurationPending = false;
			base.m_Package.GetCppLanguageServiceInstance()?.InvalidateProjectConfiguration(null);
		}
		if (text != null)
		{
			fk.a(text);
		}
		VisualGDBSettings settings = PopupServices.p2.q1();
		if (settings.Common.Build.EnableInlineBuilder)
		{
			try
			{
				inlineBuilder = new InlineBuilder();
			}
			catch (Exception e)
			{
				ErrorReporter.x(e);
			}
		}
		if (settings.Common.Output.EnableVerboseOutput)
		{
			f32.d(true, true);
		}
		if (!settings.Common.Files.BackupMakefiles)
		{
			f32.i(false, true);
		}
		// Both conditions must hold. An unparsable version (0) or a version below 14 skips
		// detection.
		if (IsAndroidEnabled && majorVersion >= 14)
		{
			DetectAndroidTools(settings);
		}
		commandHandlers = new CommandHandlers(this);
		shellHost = new ShellHost(Dte, base.m_Package, new hm3(base.m_Package));
		// The subscription only sees later changes of the startup project. InitializeUi makes the
		// initial call for the current one.
		base.m_Package.CommandManager.StartupProjectChanged += new Action<ProjectCommandRouter.StartupProjectInfo>(HandleActiveProjectChange);
		if (of2.n() && of2.h() && !PopupServices.p2.h_2())
		{
			of2.a();
		}
		// A failure here shows a message box and leaves the engine's event hook unregistered. If
		// ClangLanguageProvider throws, languageProvider and CodingEngine both stay null. If only
		// AiEngine throws, languageProvider is set and CodingEngine is null.
		try
		{
			languageProvider = new ClangLanguageProvider(package, this);
			CodingEngine = new AiEngine(PopupServices.e.l(), Ide, (y61)null, PopupServices.f4("AIEngine"), languageProvider, jr5.VisualStudio);
			CodingEngine.j.l(new EvaluationModelProvider());
			// Uses the same directory that was handed to the engine, so the profiles come from
			// that engine folder's ServiceProfiles subfolder.
			LoadServiceProfiles(CodingEngine.j, PopupServices.f4("AIEngine"));
			// The engine is subscribed to the same project-load event as the build log, which was
			// hooked earlier in this constructor.
			base.m_Package.ProjectLoadMonitor.b_2 += this.CodingEngine.o1;
		}
		catch (Exception ex)
		{
			ErrorReporter.h1("Failed to initialize the AI engine: {0}", ex, CommonMessageBoxButtons.OK);
		}
	}

	/// <summary>
	/// Each *.aiservice file is deserialized and added to services. An Inherit value names a
	/// sibling file: Inherit="Base" loads Base.aiservice from the same folder and merges it through
	/// ImportBaseProfile. The base file's own Inherit is not resolved here.
	/// </summary>
	private static void LoadServiceProfiles(iq4 services, string engineDirectory)
	{
		// A missing ServiceProfiles folder gives no profiles.
		string folder = Path.Combine(engineDirectory, "ServiceProfiles");
		string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.aiservice") : new string[0];
		foreach (string profileFile in files)
		{
			// Any load or merge failure skips that one file silently, and the remaining files are
			// still processed.
			try
			{
				AIServiceClientProfile profile = XmlTools.LoadObject<AIServiceClientProfile>(profileFile);
				if (profile.Inherit != null)
				{
					AIServiceClientProfile baseProfile = XmlTools.LoadObject<AIServiceClientProfile>(Path.Combine(Path.GetDirectoryName(profileFile), profile.Inherit + ".aiservice"));
					profile.ImportBaseProfile(baseProfile);
				}
				services.l(new a84(profile));
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Must run after the constructor. Applying the current startup project once brings state in
	/// line before any StartupProjectChanged event arrives.
	/// </summary>
	public void InitializeUi()
	{
		InitializeToolWindows(base.m_Package);
		HandleActiveProjectChange(base.m_Package.CommandManager.CurrentStartupProject);
	}

	/// <summary>
	/// Answers requests for two assembly simple names by returning the assembly that contains
	/// AboutWindow. Any other name gets null, so resolution continues as if this handler did not
	/// apply.
	/// </summary>
	private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
	{
		// The trailing comma makes the match exact on the simple name. A name that only starts
		// with the same text, such as one with a dotted suffix, is not matched.
		if (args.Name?.StartsWith("DravidorProfiler,") == true || args.Name?.StartsWith("VisualGDBProjectHelpers,") == true)
		{
			return typeof(AboutWindow).Assembly;
		}
		return null;
	}
}
