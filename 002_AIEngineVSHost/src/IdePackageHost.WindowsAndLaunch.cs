internal partial class IdePackageHost : PackageBase, System.IDisposable {
    /// <summary>
    /// Creates a registration object for every tool window and stores it in a field or a static
    /// slot. It then attaches creation handlers to some of the windows and collects those windows
    /// in registeredItems. Commands, editor services and debugger services are set up last. All the
    /// handlers are bound to one shared wiring instance, so they all see the same Host and
    /// LanguageService values that are stored on it during this call.
    /// </summary>
    private void InitializeToolWindows(VisualGDB.VSPackage.VisualGDBPackageCommon common) {
        // The wiring object is the shared state for every handler attached below. Host is filled
        // in before any handler is subscribed, so a handler that fires early still finds it set.
        IdePackageHost.ToolWindowWiringState wiring = new IdePackageHost.ToolWindowWiringState();
        wiring.Host = this;
        // The three separate console registrations go into static ConsoleWindows members rather
        // than instance fields. They take this host as their second argument, while the other
        // windows take common. ActivateConsoles reads ProgramConsole and GdbServerConsole from
        // here, so it depends on this method having run first.
        ConsoleWindows.ProgramConsole = new IdePackageHost.ToolWindowRegistration<VisualGDB.VSPackage.ProgramConsoleToolWindow>(this.Services, this, PackageCommandSet.ShowProgramConsole, true);
        ConsoleWindows.GdbServerConsole = new IdePackageHost.ToolWindowRegistration<VisualGDB.VSPackage.GDBServerConsoleToolWindow>(this.Services, this, PackageCommandSet.ShowGdbServerConsole, true);
        ConsoleWindows.VirtualGdbOutput = new IdePackageHost.ToolWindowRegistration<VisualGDB.VSPackage.VirtualGDBOutputToolWindow>(this.Services, this, PackageCommandSet.ShowVirtualGdbOutput, true);
        // The combined console is the window that ActivateConsoles falls back to when separate
        // consoles are turned off. It is created with the Persistent option.
        this.combinedConsoleWindow = new ToolWindowRegistration<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl, VisualGDB.VSPackage.CombinedConsoleToolWindow, VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowCombinedConsole), ToolWindowOptions.Persistent);
        gdbSessionWindow = new ToolWindowRegistration<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl, VisualGDB.VSPackage.GDBSessionToolWindow, VisualGDB.GUI.Portable.Debugging.GDBSessionActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowGdbSession), ToolWindowOptions.Persistent);
        // Windows built with only Services and common are given no PackageCommandSet value.
        // Windows built with the longer overload pass a wrapped command and a boolean.
        this.diagnosticsWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.DiagnosticsToolControl, VisualGDB.VSPackage.DiagnosticsToolWindow, ToolWindowActivationReason>(this.Services, common);
        hardwareRegistersWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl, VisualGDB.VSPackage.EmbeddedRegistersToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowHardwareRegisters), false);
        this.logCatWindow = new ToolWindowControl<LogCatControl, VisualGDB.VSPackage.LogCatToolWindow, ToolWindowActivationReason>(this.Services, common);
        this.androidFileManagerWindow = new ToolWindowControl<AndroidFileControl, VisualGDB.VSPackage.AndroidFileManagerToolWindow, ToolWindowActivationReason>(this.Services, common);
        // The raw terminal takes the KeyboardInput option instead of Persistent. Its
        // ControlCreated handler is attached further down.
        this.rawTerminalWindow = new ToolWindowRegistration<DravidorDevGUI.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl, VisualGDB.VSPackage.RawTerminalToolWindow, DravidorDevGUI.Terminal.LowLevel.RawTerminalActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowRawTerminal), ToolWindowOptions.KeyboardInput);
        memoryExplorerWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.MemoryExplorerToolControl, VisualGDB.VSPackage.MemoryExplorerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.MemoryExplorerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowMemoryExplorer), true);
        profilerWindow = new ToolWindowControl<ProfilerControl, VisualGDB.VSPackage.ProfilerToolWindow, VisualGDB.Add_In.Tool_Windows.ProfilerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowProfiler), false);
        this.realTimeWatchWindow = new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl, VisualGDB.VSPackage.RealTimeWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.RealTimeWatchActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowRealTimeWatch), false);
        integrationTestWindow = new ToolWindowControl<VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl, VisualGDB.VSPackage.EmbeddedIntegrationTestToolWindow, VisualGDB.WPF.IntegrationTests.IntegrationTestActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowIntegrationTests), false);
        chronometerWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.ChronometerToolControl, VisualGDB.VSPackage.ChronometerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.ChronometerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowChronometer), false);
        this.codeCoverageWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CoverageReportsToolControl, VisualGDB.VSPackage.CodeCoverageToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CodeCoverageActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowCodeCoverage), true);
        liveTracingWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.LiveTracingToolControl, VisualGDB.VSPackage.LiveTracingToolWindow, VisualGDB.GUI.Portable.Analysis.HardwareTracingActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowLiveTracing), false);
        cmakeDebuggerWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebugToolControl, VisualGDB.VSPackage.CMakeDebuggerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CMakeDebuggerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowCMakeDebugger), false);
        this.xsctSessionWindow = new ToolWindowRegistration<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl, VisualGDB.VSPackage.XSCTSessionToolWindow, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowXsctSession), ToolWindowOptions.KeyboardInput);
        pioDebuggerWindow = new ToolWindowControl<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl, VisualGDB.VSPackage.PIODebuggerToolWindow, VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowPioDebugger), false);
        this.profilingReportsWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.ProjectReportsToolControl, VisualGDB.VSPackage.ProfilingReportsToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.ProjectReportsActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowProfilingReports), true);
        this.liveWatchWindow = new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl, VisualGDB.VSPackage.LiveWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowLiveWatch), true);
        visualWatchWindow = new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl, VisualGDB.VSPackage.VisualWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowVisualWatch), true);
        this.advancedBuildLogWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.AdvancedBuildLogToolControl, VisualGDB.VSPackage.AdvancedBuildLogToolWindow, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowAdvancedBuildLog), true);
        codeExplorerWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerToolControl, VisualGDB.VSPackage.CodeExplorerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowCodeExplorer), true);
        this.codeExplorerDetailsWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer.CodeExplorerDetailsToolControl, VisualGDB.VSPackage.CodeExplorerDetailsToolWindow, ToolWindowActivationReason>(this.Services, common);
        sshConsoleWindow = new ToolWindowControl<SshConsoleControl, VisualGDB.VSPackage.SSHChannelToolWindow, VisualGDB.Add_In.SSHConsoleActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowSshConsole), false);
        this.cppEngineStatusWindow = new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.ClangIntellISenseDiagnosticsToolControl, VisualGDB.VSPackage.CppEngineStatusToolWindow, ToolWindowActivationReason>(this.Services, common);
        // The find-symbol results window passes default(Nullable<PackageCommandSet>), which is
        // null, so it gets no show command. It still uses the Persistent option.
        findSymbolResultsWindow = new ToolWindowRegistration<DravidorDevGUI.Search.SymbolResultsToolWindow.ModelImpl, VisualGDB.VSPackage.FindSymbolResultsToolWindow, SymbolSearchActivation.ActivationReason>(this.Services, common, default(System.Nullable<PackageCommandSet>), ToolWindowOptions.Persistent);
        this.preprocessorLensWindow = new ToolWindowControl<PreprocessorLensControl2, VisualGDB.VSPackage.PreprocessorLensToolWindow, ToolWindowActivationReason>(this.Services, common);
        tracepointListWindow = new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TracePointsToolControl, VisualGDB.VSPackage.TracepointListWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.SoftwareTracingActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowTracepoints), true);
        this.traceDataWindow = new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.TraceDataToolControl, VisualGDB.VSPackage.TraceDataWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.SoftwareTracingActivationReason>(this.Services, common);
        // The smart terminal and the three AI windows below combine KeyboardInput and
        // MultiInstance with a bitwise OR. This means ToolWindowOptions is used as a set of flags
        // rather than a single choice.
        smartTerminalWindow = new ToolWindowRegistration<DravidorDevGUI.Terminal.SmartTerminalToolWindow.ModelImpl, VisualGDB.VSPackage.SmartTerminalToolWindowObject, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowSmartTerminal), ToolWindowOptions.KeyboardInput | ToolWindowOptions.MultiInstance);
        aiSessionWindow = new ToolWindowRegistration<DravidorAICodingEngine.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl, VisualGDB.VSPackage.AISessionToolWindowObject, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowAiSession), ToolWindowOptions.KeyboardInput | ToolWindowOptions.MultiInstance);
        this.aiContextWindow = new ToolWindowRegistration<DravidorAICodingEngine.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl, VisualGDB.VSPackage.AIContextToolWindowObject, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowAiContext), ToolWindowOptions.KeyboardInput | ToolWindowOptions.MultiInstance);
        this.aiDiagnosticsWindow = new ToolWindowRegistration<DravidorAICodingEngine.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel, VisualGDB.VSPackage.AIDiagnosticsToolWindowObject, ToolWindowActivationReason>(this.Services, common, new System.Nullable<PackageCommandSet>(PackageCommandSet.ShowAiDiagnostics), ToolWindowOptions.KeyboardInput | ToolWindowOptions.MultiInstance);
        // GetCppLanguageServiceInstance may return null. In that case the code-jumps popup factory
        // and the language-service event handler are not installed, and the rest of the setup
        // continues unchanged.
        wiring.LanguageService = base.m_Package.GetCppLanguageServiceInstance();
        if (wiring.LanguageService != null) {
            // Assigning PopupFactory replaces any factory already set on the jump navigator. From
            // then on, code-jump popups are built by wiring.CreateCodeJumpsPopup.
            wiring.LanguageService.InnerService.JumpNavigator.PopupFactory = new System.Func<CodeJumpsRequest, CppProjectEngine.CodeJumps.ICodeJumpsPopup>(wiring.CreateCodeJumpsPopup);
            wiring.LanguageService.InnerService.AddEventHandler(new System.EventHandler<LanguageServiceEventArgs>(wiring.OnLanguageServiceEvent));
        }
        // This static activation hook is assigned whether or not a language service was found. It
        // routes activation to wiring.ActivatePreprocessorLens.
        CppProjectEngine.GUI.Legacy.PreprocessorLensControl.ActivateControl = new CppProjectEngine.GUI.Legacy.PreprocessorLensControl.ActivateControlHandler(wiring.ActivatePreprocessorLens);
        // Each handled window follows the same pattern: subscribe to ControlCreated, then add the
        // window to registeredItems. For windows created as ToolWindowRegistration, the handler's
        // control type is ToolWindowHost wrapping the model type, not the model type itself.
        gdbSessionWindow.ControlCreated += new ToolWindowControl<ToolWindowHost<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl>, VisualGDB.VSPackage.GDBSessionToolWindow, VisualGDB.GUI.Portable.Debugging.GDBSessionActivationReason>.ControlCreatedHandler(wiring.OnGdbSessionCreated);
        this.registeredItems.Add(gdbSessionWindow);
        this.logCatWindow.ControlCreated += new ToolWindowControl<LogCatControl, VisualGDB.VSPackage.LogCatToolWindow, ToolWindowActivationReason>.ControlCreatedHandler(wiring.OnLogCatCreated);
        this.registeredItems.Add(this.logCatWindow);
        hardwareRegistersWindow.ControlCreated += new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersToolControl, VisualGDB.VSPackage.EmbeddedRegistersToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters.HardwareRegistersActivationReason>.ControlCreatedHandler(wiring.OnHardwareRegistersCreated);
        this.registeredItems.Add(hardwareRegistersWindow);
        this.realTimeWatchWindow.ControlCreated += new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch.RealTimeWatchToolControl, VisualGDB.VSPackage.RealTimeWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.RealTimeWatchActivationReason>.ControlCreatedHandler(wiring.OnRealTimeWatchCreated);
        this.registeredItems.Add(this.realTimeWatchWindow);
        integrationTestWindow.ControlCreated += new ToolWindowControl<VisualGDB.WPF.IntegrationTests.IntegrationTestStatusToolControl, VisualGDB.VSPackage.EmbeddedIntegrationTestToolWindow, VisualGDB.WPF.IntegrationTests.IntegrationTestActivationReason>.ControlCreatedHandler(wiring.OnIntegrationTestsCreated);
        this.registeredItems.Add(integrationTestWindow);
        chronometerWindow.ControlCreated += new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.ChronometerToolControl, VisualGDB.VSPackage.ChronometerToolWindow, VisualGDB.Add_In.Tool_Windows.WPF.ChronometerActivationReason>.ControlCreatedHandler(wiring.OnChronometerCreated);
        this.registeredItems.Add(chronometerWindow);
        liveTracingWindow.ControlCreated += new ToolWindowControl<VisualGDB.Add_In.Tool_Windows.WPF.LiveTracingToolControl, VisualGDB.VSPackage.LiveTracingToolWindow, VisualGDB.GUI.Portable.Analysis.HardwareTracingActivationReason>.ControlCreatedHandler(wiring.OnLiveTracingCreated);
        this.registeredItems.Add(liveTracingWindow);
        this.rawTerminalWindow.ControlCreated += new ToolWindowControl<ToolWindowHost<DravidorDevGUI.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl>, VisualGDB.VSPackage.RawTerminalToolWindow, DravidorDevGUI.Terminal.LowLevel.RawTerminalActivationReason>.ControlCreatedHandler(wiring.OnRawTerminalCreated);
        this.registeredItems.Add(this.rawTerminalWindow);
        profilerWindow.ControlCreated += new ToolWindowControl<ProfilerControl, VisualGDB.VSPackage.ProfilerToolWindow, VisualGDB.Add_In.Tool_Windows.ProfilerActivationReason>.ControlCreatedHandler(wiring.OnProfilerCreated);
        this.registeredItems.Add(profilerWindow);
        this.liveWatchWindow.ControlCreated += new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.LiveWatchToolControl, VisualGDB.VSPackage.LiveWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason>.ControlCreatedHandler(wiring.OnLiveWatchCreated);
        this.registeredItems.Add(this.liveWatchWindow);
        visualWatchWindow.ControlCreated += new ToolWindowControl<VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchToolControl, VisualGDB.VSPackage.VisualWatchToolWindow, VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch.VisualWatchActivationReason>.ControlCreatedHandler(wiring.OnVisualWatchCreated);
        this.registeredItems.Add(visualWatchWindow);
        sshConsoleWindow.ControlCreated += new ToolWindowControl<SshConsoleControl, VisualGDB.VSPackage.SSHChannelToolWindow, VisualGDB.Add_In.SSHConsoleActivationReason>.ControlCreatedHandler(wiring.OnSshChannelCreated);
        this.registeredItems.Add(sshConsoleWindow);
        // Build log entries are forwarded to wiring.OnBuildLogEntry through the global Log
        // listener. This line does not depend on any window having been created.
        Log.AddEntryListener(new System.EventHandler<BuildLog.BuildLogEntry>(wiring.OnBuildLogEntry));
        // RegisterAll receives registeredItems while it holds the twelve windows added above. The
        // combined console and the PIO debugger are appended to the list only after this call.
        ConsoleWindows.RegisterAll(this.registeredItems);
        this.combinedConsoleWindow.ControlCreated += new ToolWindowControl<ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl>, VisualGDB.VSPackage.CombinedConsoleToolWindow, VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason>.ControlCreatedHandler(wiring.OnCombinedConsoleCreated);
        this.registeredItems.Add(this.combinedConsoleWindow);
        pioDebuggerWindow.ControlCreated += new ToolWindowControl<VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerToolControl, VisualGDB.VSPackage.PIODebuggerToolWindow, VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO.PIODebuggerActivationReason>.ControlCreatedHandler(wiring.OnPioDebuggerCreated);
        this.registeredItems.Add(pioDebuggerWindow);
        // These three initializers run only after every tool window field above has been assigned.
        // They run in this order: commands, editor services, debugger services.
        InitializeCommands(common);
        InitializeEditorServices(common);
        InitializeDebuggerServices(common);
    }

    /// <summary>
    /// The mode comes from FeatureFlags.SeparateConsoles. With separate consoles, each requested
    /// console is activated on its own. Otherwise a single combined console is activated if either
    /// flag is set. Example: (true, false) activates only the program console in separate mode, but
    /// the combined console in combined mode. (false, false) activates nothing in either mode.
    /// </summary>
    public void ActivateConsoles(bool programConsole, bool gdbServerConsole) {
        if (IdePackageHost.FeatureFlags.SeparateConsoles) {
            if (programConsole) {
                ConsoleWindows.ProgramConsole.Activate(VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason.SessionStarted);
            }
            if (gdbServerConsole) {
                ConsoleWindows.GdbServerConsole.Activate(VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason.SessionStarted);
            }
        } else if (programConsole | gdbServerConsole) {
            // The combined console takes a second argument, passed as null here. The separate
            // consoles take only the reason.
            this.combinedConsoleWindow.Activate(VisualGDB.GUI.Portable.ToolWindows.ConsoleActivationReason.SessionStarted, null);
        }
    }

    /// <summary>
    /// Checks the install-directory variable, PATH and LOCALAPPDATA. The install-directory variable
    /// must match the folder of the running assembly. The two user-scope variables are changed only
    /// after the user agrees to a prompt.
    /// </summary>
    private void CheckEnvironmentVariables() {
        string? expectedDir = GetVisualGdbDirectory();
        // Trailing backslashes are trimmed so that "C:\Tools\" and "C:\Tools" compare equal. If
        // the variable is unset, the ?. operator leaves currentDir null.
        string? currentDir = System.Environment.GetEnvironmentVariable("VISUALGDB_DIR")?.TrimEnd(new char[]{'\\'});
        // A missing or empty PATH is replaced with the system directory. This two-argument call
        // changes only the current process, not the stored user environment.
        if (Dravidor.Core.Tools.DataExtensions.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PATH"))) {
            System.Environment.SetEnvironmentVariable("PATH", System.Environment.SystemDirectory);
        }
        // StringComparer handles nulls: a null against a non-null value compares as unequal, and
        // two nulls compare as equal. The prompt appears only when the case-insensitive comparison
        // finds a mismatch. The value is written only if the user answers yes.
        if (System.StringComparer.InvariantCultureIgnoreCase.Compare(expectedDir, currentDir) != 0 && ErrorReporter.AskYesNoFormat("The {0} environment variable is not set correctly. Do you want to set it to {1}?", new object[]{"VISUALGDB_DIR", expectedDir})) {
            // Writing with the User target stores the value for future processes but does not
            // update this process's environment. This is why the message that follows asks for a
            // restart.
            System.Environment.SetEnvironmentVariable("VISUALGDB_DIR", expectedDir, System.EnvironmentVariableTarget.User);
            ErrorReporter.ShowInfo("Environment updated. Please restart Visual Studio using Start menu (or re-login to ensure the changes take effect).");
        }
        // LOCALAPPDATA is checked only for being missing or empty, and its value is never
        // compared. GetDefaultLocalAppData is called twice: once for the prompt text and once for
        // the value actually written.
        if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("LOCALAPPDATA")) && ErrorReporter.AskYesNo("The LOCALAPPDATA environment variable is not set correctly. Do you want to set it to " + PopupServices.GetDefaultLocalAppData() + "?")) {
            System.Environment.SetEnvironmentVariable("LOCALAPPDATA", PopupServices.GetDefaultLocalAppData(), System.EnvironmentVariableTarget.User);
            ErrorReporter.ShowInfo("Environment updated. Please restart Visual Studio using Start menu (or relogin to ensure the changes take effect).");
        }
    }

    /// <summary>
    /// The registry path depends on pointer size. A 64-bit process (IntPtr.Size == 8) reads under
    /// Wow6432Node, so both process widths reach the same 32-bit-view key. The result is true only
    /// when "Enabled" exists as an int and is non-zero. A missing key, a missing value, or a value
    /// of another type (such as the string "1") all give false.
    /// </summary>
    public static bool IsAndroidEnabled {
        get {
            string keyPath = (System.IntPtr.Size == 8 ? "SOFTWARE\\Wow6432Node" : "SOFTWARE") + "\\Dravidor\\VisualGDB\\Settings\\Android";
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
            // OpenSubKey returns null when the key is absent. The ?. operator then makes value
            // null, which fails the type test and gives false.
            object? value = key?.GetValue("Enabled");
            if (value is int) {
                int enabled = (int)value;
                return enabled != 0;
            }
            return false;
        }
    }

    /// <summary>
    /// The directory is computed once and cached in PackageGlobals.Current. If GetDirectoryName
    /// returns null, the cache stays null and the lookup runs again on the next call.
    /// </summary>
    private string GetVisualGdbDirectory() {
        if (PackageGlobals.Current.VisualGdbDirectory == null) {
            PackageGlobals.Current.VisualGdbDirectory = System.IO.Path.GetDirectoryName(PopupServices.GetAssemblyLocation());
        }
        return PackageGlobals.Current.VisualGdbDirectory;
    }

    /// <summary>
    /// Fills in only the Android tool paths that are still empty, reading each one from the
    /// registry or the JDK locator. A registry path is accepted only if the directory exists.
    /// Settings are saved once at the end if anything changed. An exception in any step skips the
    /// remaining steps and the Save, because the outer catch absorbs it.
    /// </summary>
    private void DetectAndroidTools(VisualGDB.VisualGDBSettings settings) {
        try {
            bool changed = false;
            if (string.IsNullOrEmpty(settings.Android.Tools.AndroidStudioPath)) {
                using Microsoft.Win32.RegistryKey? localMachine = PopupServices.Open64BitLocalMachine();
                using Microsoft.Win32.RegistryKey? studioKey = localMachine?.OpenSubKey("SOFTWARE\\Android Studio");
                // The `as string` cast turns a value of any other type into null, so it is treated
                // the same as a missing value.
                string? studioPath = studioKey?.GetValue("Path") as string;
                if (studioPath != null && System.IO.Directory.Exists(studioPath)) {
                    settings.Android.Tools.AndroidStudioPath = studioPath;
                    changed = true;
                }
            }
            if (string.IsNullOrEmpty(settings.Android.Tools.SDKPath)) {
                using Microsoft.Win32.RegistryKey? sdkKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Android SDK Tools");
                string? sdkPath = ((sdkKey != null) ? sdkKey.GetValue("Path") : null) as string;
                if (sdkPath != null && System.IO.Directory.Exists(sdkPath)) {
                    settings.Android.Tools.SDKPath = sdkPath;
                    changed = true;
                }
            }
            if (string.IsNullOrEmpty(settings.Android.Tools.NDKPath)) {
                using Microsoft.Win32.RegistryKey? ndkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_DTE.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\AndroidNDK");
                string? ndkPath = ((ndkKey != null) ? ndkKey.GetValue("NDK_HOME") : null) as string;
                if (ndkPath != null && System.IO.Directory.Exists(ndkPath)) {
                    settings.Android.Tools.NDKPath = ndkPath;
                    changed = true;
                }
            }
            if (string.IsNullOrEmpty(settings.Android.Tools.ANTPath)) {
                using Microsoft.Win32.RegistryKey? antKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(m_DTE.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\Ant");
                string? antPath = ((antKey != null) ? antKey.GetValue("ANT_HOME") : null) as string;
                if (antPath != null && System.IO.Directory.Exists(antPath)) {
                    settings.Android.Tools.ANTPath = antPath;
                    changed = true;
                }
            }
            // The JDK lookup has its own try, so a FindJdk failure skips only this step and the
            // outer logic continues. changed becomes true whenever FindJdk returns, whatever value
            // it returns.
            if (string.IsNullOrEmpty(settings.Android.Tools.JDKPath)) {
                try {
                    settings.Android.Tools.JDKPath = JdkLocator.FindJdk();
                    changed = true;
                } catch {}
            }
            // Save is called only when at least one path was assigned above. If nothing was found,
            // the stored settings stay untouched.
            if (changed) {
                settings.Save();
            }
        } catch {}
    }

    /// <summary>
    /// Disposes the watchers, the static inline builder and the static background service. The
    /// inline builder's Dispose is handed to a new thread, so this method does not wait for it.
    /// </summary>
    public void Dispose() {
        this.projectWatcher?.Dispose();
        this.buildManagerWatcher?.Dispose();
        // Interlocked.Exchange swaps the static field to null atomically. Only one caller can
        // receive the non-null builder, so it is disposed at most once even if Dispose runs twice.
        InlineBuilder? builder = System.Threading.Interlocked.Exchange(ref IdePackageHost.inlineBuilder, default(InlineBuilder));
        if (builder != null) {
            // A new Thread is a foreground thread by default. Its work can therefore keep the
            // process alive until builder.Dispose finishes.
            new System.Threading.Thread(new System.Threading.ThreadStart(builder.Dispose)).Start();
        }
        // Unlike inlineBuilder, backgroundService is read, disposed and set to null without an
        // atomic swap.
        if (IdePackageHost.backgroundService != null) {
            IdePackageHost.backgroundService.Dispose();
            IdePackageHost.backgroundService = null;
        }
        this.settingsWatcher?.Dispose();
    }

    /// <summary>
    /// Gets IVsDebugger by wrapping the DTE object as an OLE service provider. It stores the
    /// redirect and launch-info delegates in static fields and passes them, with the engine and
    /// port-supplier ids, to the debug-launch interceptor. Any failure is reported and not
    /// rethrown.
    /// </summary>
    private void RegisterDebugEngine() {
        try {
            Microsoft.VisualStudio.Shell.ServiceProvider provider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)this.m_DTE);
            Microsoft.VisualStudio.Shell.Interop.IVsDebugger debugger = (Microsoft.VisualStudio.Shell.Interop.IVsDebugger)provider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger));
            IdePackageHost.redirectHandler = new SessionState(ShouldRedirectToVisualGDB);
            IdePackageHost.launchInfoHandler = new WorkspaceState(SaveLaunchProjectInfo);
            DebugLaunchInterceptor.GetInstance().Install(debugger, IdePackageHost.redirectHandler, IdePackageHost.launchInfoHandler, "UseStartDebugWithGDBCommand.exe", VisualGDB.GDBDebugEngine.EngineId, VisualGDB.GDBPortSupplier.PortSupplierId);
        } catch (System.Exception ex) {
            ErrorReporter.Report(ex);
        }
    }

    /// <summary>
    /// This is the launch-info callback given to the interceptor. It finds the project that owns
    /// settingsFile and serializes launch data for that project to a new temp file, then returns
    /// the file's path. If no project is found, or anything throws, it returns false and infoFile
    /// stays null.
    /// </summary>
    private bool SaveLaunchProjectInfo(string settingsFile, string? arguments, out string? infoFile) {
        // An out parameter must be assigned on every path. Assigning null first covers both early
        // returns and the catch block.
        infoFile = null;
        try {
            EnvDTE.Project project = ProjectLocator.FindProject(this.m_DTE, settingsFile);
            if (project == null) {
                return false;
            }
            string fileName = PopupServices.GetTempFileName();
            // The saved object is built from GetProjectInfo(project, true) together with a value
            // derived from the settings file path. No known types are passed to the serializer.
            BSPEngine.XmlTools.SaveObject(LaunchInfoBuilder.Create(this.GetProjectInfo(project, true), VisualGDB.Backend.Subsystems.ProjectSettingsLoader.e(new VisualGDB.Backend.Subsystems.ProjectSettingsFileInfo { SettingsFile = settingsFile })), fileName, System.Array.Empty<System.Type>());
            // infoFile is set only after SaveObject succeeds. A failure during the save therefore
            // reports no path to the caller.
            infoFile = fileName;
            return true;
        } catch (System.Exception ex) {
            Diagnostics2.Default.LogException(ex, "Failed to query project information for \'launch without debugging\'");
            return false;
        }
    }

    /// <summary>
    /// Decides whether a launch request is routed to the GDB engine, in this order. An empty path
    /// gives false. An active Quick Debug preset gives true with the preset's options. A
    /// .vgdbsettings path gives true after looking up its project. Any other non-.exe path gives
    /// false. A .exe path gives true with a null project. Example: "a.vgdbsettings" leads to a
    /// project lookup and true; "run.py" gives false; "app.exe" gives true.
    /// </summary>
    private bool ShouldRedirectToVisualGDB(string? exePath, string? arguments, out string? options) {
        try {
            // A null path becomes null through ?. and a whitespace-only path trims to "". Both
            // count as empty and return false.
            if (string.IsNullOrEmpty(exePath?.Trim())) {
                Diagnostics2.Debugging.Log("ShouldRedirectToVisualGDBImpl() with empty launched exe.");
                options = null;
                return false;
            }
            Diagnostics2.Debugging.Log("ShouldRedirectToVisualGDBImpl(): " + exePath + " " + arguments);
            options = null;
            // The preset check comes before the extension checks. While interception is on and a
            // preset exists, any non-empty path is redirected, whatever its extension.
            if (VisualGDB.Add_In.QuickDebugPreset.InterceptNormalDebugging && VisualGDB.Add_In.QuickDebugPreset.LastUsedPreset != null) {
                PopupServices.LogMessage("Launching last used Quick Debug preset instead of the current project. Use the Quick Debug window to disable this option.");
                options = BSPEngine.XmlTools.SaveObjectToString(new VisualGDB.GDBSessionLaunchOptions{QuickDebugPreset = VisualGDB.Add_In.QuickDebugPreset.LastUsedPreset, PresetFileName = VisualGDB.Add_In.QuickDebugPreset.LastUsedPreset.SavedFileName}, System.Array.Empty<System.Type>());
                return true;
            }
            EnvDTE.Project? project = null;
            // Extensions are compared case-insensitively, so "App.VGDBSETTINGS" also matches.
            if (exePath != null && exePath.EndsWith(".vgdbsettings", System.StringComparison.InvariantCultureIgnoreCase)) {
                project = ProjectLocator.FindProject(this.m_DTE, exePath);
            } else if (exePath != null && !exePath.EndsWith(".exe", System.StringComparison.InvariantCultureIgnoreCase)) {
                return false;
            }
            // For a .exe path the project is still null here. The factory is therefore called
            // without a project, and the result is serialized into options.
            options = BSPEngine.XmlTools.SaveObjectToString(LaunchOptionsFactory.Create(this, project, null), System.Array.Empty<System.Type>());
            return true;
        } catch (System.Exception ex) {
            ErrorReporter.Report(ex);
            options = null;
            return false;
        }
    }

    /// <summary>
    /// Returns the names of the project's files that pass context.HasExtension, or null when there
    /// is no project, when the project is an ExternalProject, or when any step throws. The
    /// extension is stored on a context object so the HasExtension instance method can read it
    /// during filtering.
    /// </summary>
    public string[]? GetProjectFileList(EnvDTE.Project? project, string? extension) {
        IdePackageHost.FileSearchContext context = new IdePackageHost.FileSearchContext();
        context.Extension = extension;
        if (project == null) {
            PopupServices.LogMessage("Cannot determine the list of " + context.Extension + " files - no main project detected");
            return null;
        }
        try {
            if (project is ExternalProject) {
                PopupServices.LogMessage(project.Name + " is not a VC++ project. Skipping search for " + context.Extension + " files");
                return null;
            }
            // If no wrapper can be made, `?? throw` turns the null into an exception. The catch
            // below logs it and the method returns null.
            ProjectWrapper wrapper = ProjectWrapperFactory.Create(project.DTE.Solution, project) ?? throw new System.Exception("Cannot create a project wrapper for the current VS version");
            // The name-selector delegate is created on first use and cached in a static field, so
            // later calls reuse the same delegate. Each file object is mapped to its name and kept
            // only if HasExtension accepts it.
            string[] files = EnumerableTools.SelectWhere<VisualGDB.Interfaces.Plugins.IProjectFile, string>(wrapper.AllFileObjects, IdePackageHost.FileNameSelector.CachedNameSelector ?? (IdePackageHost.FileNameSelector.CachedNameSelector = IdePackageHost.FileNameSelector.Instance.GetFileName), context.HasExtension);
            PopupServices.LogMessage("Found " + files.Length.ToString() + " .natvis files in the current project");
            return files;
        } catch (System.Exception ex) {
            PopupServices.LogMessage("Cannot determine the list of natvis files - " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts a session on the GDB debug engine by passing one VsDebugTargetInfo to
    /// IVsDebugger.LaunchDebugTargets. The launch options travel as an XML string in bstrOptions,
    /// serialized with PopupServices.GetKnownTypes. Unlike the other launch helpers here, failures
    /// are logged and then rethrown.
    /// </summary>
    internal void LaunchDebugSession(VisualGDB.GDBSessionLaunchOptions options, bool noDebug = false) {
        try {
            Microsoft.VisualStudio.Shell.ServiceProvider provider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)this.m_DTE);
            Microsoft.VisualStudio.Shell.Interop.IVsDebugger debugger = (Microsoft.VisualStudio.Shell.Interop.IVsDebugger)provider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger));
            // cbSize is taken from Marshal.SizeOf of the structure. The same size is used below to
            // allocate the unmanaged buffer.
            Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo target = new Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo{
                cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo)),
                dlo = Microsoft.VisualStudio.Shell.Interop.DEBUG_LAUNCH_OPERATION.DLO_CreateProcess,
                bstrExe = "VisualGDBUnused.exe",
                bstrCurDir = ".",
                bstrArg = null,
                bstrRemoteMachine = null,
                fSendStdoutToOutputWindow = 0,
                clsidCustom = VisualGDB.GDBDebugEngine.EngineId,
                clsidPortSupplier = VisualGDB.GDBPortSupplier.PortSupplierId,
                bstrPortName = "$default",
                bstrOptions = BSPEngine.XmlTools.SaveObjectToString(options, PopupServices.GetKnownTypes()),
                grfLaunch = 0u
            };
            if (noDebug) {
                // The bitwise OR adds this bit to grfLaunch only when noDebug is true. Otherwise
                // grfLaunch stays 0.
                target.grfLaunch |= 512u;
            }
            // The structure is copied into unmanaged memory because LaunchDebugTargets takes a
            // pointer to an array of VsDebugTargetInfo; the count passed below is 1, so the buffer
            // holds exactly one entry of cbSize bytes. The strings that StructureToPtr allocates in
            // it are freed with it.
            nint buffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem((int)target.cbSize);
            // marshalled records whether StructureToPtr completed. DestroyStructure runs only in
            // that case, so it never frees string fields that were never written to the buffer.
            bool marshalled = false;
            try {
                System.Runtime.InteropServices.Marshal.StructureToPtr(target, buffer, false);
                marshalled = true;
                debugger.LaunchDebugTargets(1u, buffer);
            } finally {
                if (marshalled) {
                    System.Runtime.InteropServices.Marshal.DestroyStructure(buffer, typeof(Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo));
                }
                if (buffer != System.IntPtr.Zero) {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(buffer);
                }
            }
        } catch (System.Exception ex) {
            Diagnostics2.Debugging.LogException(ex, "failed to start a debug session");
            // The bare `throw;` rethrows the original exception with its stack trace intact after
            // logging it.
            throw;
        }
    }

    /// <summary>
    /// The boxed value is unboxed as bool, so a non-bool value throws InvalidCastException and null
    /// throws NullReferenceException. When debugFlagCommand has not been created, the value is
    /// ignored.
    /// </summary>
    private void ApplyDebugFlag(object value) {
        if (this.debugFlagCommand != null) {
            this.debugFlagCommand.Checked = (bool)value;
        }
    }
}
