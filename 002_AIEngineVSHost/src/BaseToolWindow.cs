/*
 * Wraps a portable tool window control in a WPF ContentControl, creating it from a factory on
 * first need, theming it and marking it as the primary focus target. The lifecycle callbacks
 * (shown from a menu, activating, visibility changes) each make sure the control exists, report a
 * focus state to it and, when shown, post a deferred refocus. A registration class plugs such
 * hosts into the tool window framework. A report pane loads profiler report files into the report
 * service and opens source locations in the editor. A remoting base class sets one-hour lease
 * times.
 */
using DravidorDevGUI;
using DravidorProfiler;
using DravidorProfiler.Logic;
using DravidorProfiler.GUI;
using System;
using System.Windows.Controls;
using System.Windows;
using Dravidor.GUI.Portable.AttachedProperties;

public partial class ToolWindowHost<TControl> : ContentControl, IToolWindowPane, IToolWindowLifecycle where TControl : IPortableToolWindow
{
    readonly Func<TControl> _Factory;
    TControl _InnerControl;
    public TControl InnerControl { get => _InnerControl; private set => _InnerControl = value; }
    /// <summary>
    /// Focus moves only when setFocus is true and the inner control's Control is a WPF Control; the
    /// inner control is returned either way.
    /// </summary>
    public TControl FocusAndGetInnerControl(bool setFocus)
    {
        var fe = InnerControl.Control as Control;
        if (fe != null && setFocus)
            Dravidor.GUI.Portable.AttachedProperties.AdvancedFocusManager.FocusOnPrimaryTarget(fe);
        return InnerControl;
    }

    public ToolWindowHost(Func<TControl> factory)
    {
        _Factory = factory;
        // The close notification is wired only if the package implements IShellEventSource.
        if (PopupServices.VisualGDBPackageImpl is IShellEventSource im)
            im.Closing += handleOwnerClosed;
        InitializeControl();
    }

    private void handleTitleChanging(object sender, EventArgs e) => TitleChanged?.Invoke(this, new TitleChangedEventArgs { title = InnerControl.Name });

    bool IToolWindowPane.IsEnabled => true;
    public System.Windows.FrameworkElement HostElement => this;
    public event EventHandler<TitleChangedEventArgs> TitleChanged;

    void InitializeControl()
    {
        // Makes initialization idempotent, so every lifecycle callback can call it freely. If the
        // factory throws, InnerControl stays null and the next call tries again.
        if (InnerControl != null)
            return;
        var loaded = _Factory();
        if (loaded == null)
            throw new Exception("Failed to create inner control");

        InnerControl = loaded;
        InnerControl.TitleChanged += handleTitleChanging;
        var inner = InnerControl.Control as Control;
        if (inner != null)
        {
            PopupServices.GetThemingSupport().ThemingEngine.ThemeControl(inner);
            PopupServices.GetThemingSupport().Install(inner);
            // An existing style is kept. If the resource is missing, the as-cast leaves Style
            // null.
            if (inner.Style == null)
                inner.Style = inner.TryFindResource("ThemedToolControl") as Style;
            AdvancedFocusManager.SetAdvancedFocusRole(inner, AdvancedFocusRole.PrimaryTarget);
            // Content is assigned only when Control is a WPF Control; otherwise the host shows
            // nothing.
            Content = inner;
        }
    }

    public void OnShownViaMenuCommand()
    {
        InitializeControl();
        InnerControl?.OnFocusStateChanged(FocusState.Active);
        RefocusContent();
    }

    void RefocusContent()
    {
        // Focus is posted to the invoker rather than set at once, so it runs after the current
        // call returns.
        if(Content is Control ctl)
            PopupServices.GetThemingSupport().Invoker.Post(() => AdvancedFocusManager.FocusOnPrimaryTarget(ctl), InvokerPriority.Background);
    }

    public void OnToolWindowActivating()
    {
        InitializeControl();
        InnerControl?.OnFocusStateChanged(FocusState.Active);
    }

    public void OnToolWindowVisibilityChanged(bool shown)
    {
        // Hiding never creates the control, so a window that was never shown reports no Hidden
        // state.
        if(shown)
            InitializeControl();
        InnerControl?.OnFocusStateChanged(shown ? FocusState.Active : FocusState.Hidden);
        if(shown)
            RefocusContent();
    }

    public void OnWindowDisablingFromArbitraryThread()
    {
    }

    public void SetLoadInProgressStatus(bool isThisControlLoading)
    {
    }

    public object GetInnerControlObject() => InnerControl;

    private void handleOwnerClosed(object sender, EventArgs e) => OnToolWindowClosed();
}

class ToolWindowRegistration<_ControlClass, _WindowClass, _ActivationReasonEnum> : ToolWindowControl<ToolWindowHost<_ControlClass>, _WindowClass, _ActivationReasonEnum>
    where _ControlClass : class, IPortableToolWindow
    where _WindowClass : ToolWindowFrame<ToolWindowHost<_ControlClass>>
{
    /// <summary>
    /// Only the ShownDuringInitialization bit reaches the base, as a bool. With
    /// ShownDuringInitialization and HideInitially both set, the base gets true and the window is
    /// then hidden.
    /// </summary>
    public ToolWindowRegistration(PackageServices serviceProvider, VisualGDB.VSPackage.VisualGDBPackageCommon package, PackageCommandSet? activationMode, ToolWindowOptions flags = ToolWindowOptions.None)
        : base(serviceProvider, package, activationMode, (flags & ToolWindowOptions.ShownDuringInitialization) != 0)
    {
        if ((flags & ToolWindowOptions.HideInitially) != 0)
            HideWindow();
    }
}

class ProfilerReportPane : ProfilerReportViewerBase<VisualGDB.WPF.Profiler.ProfilingReportViewerControl>
{
    ProfilerReportFile _OpenFile;

    public const string ReportFileExtension = ".sprofreport";

    public ProfilerReportPane(System.IServiceProvider serviceProvider)
        : base(serviceProvider, typeof(ProfilerReportToolWindow), ReportFileExtension)
    {
        ProfilerReportService.GoToLocation += OnGoToLocation;
    }

    private void OnGoToLocation(FunctionTreeViewer sender, AddressInfo location)
    {
        // Locations without a source file are ignored.
        if (!string.IsNullOrEmpty(location.SourceFile))
        {
            try
            {
                PopupServices.VisualGDBPackageImpl.DTE_TryGetOrAttachIfNeeded()?.OpenFileAndGoToLine(location.SourceFile, location.LineNumber + 1, -1, VisualGDB.SourceOpenMode.Default);
            }
            catch
            {
            }
        }
    }

    protected override void OnClose()
    {
        // The service drops its reference before being disposed, and the file is disposed after
        // that.
        ProfilerReportService.SetReportFile(null);
        ProfilerReportService.Dispose();
        _OpenFile?.Dispose();
        _OpenFile = null;
    }

    protected override void LoadReportFile(string path)
    {
        // The previous report is disposed before its replacement is opened and handed to the
        // service.
        _OpenFile?.Dispose();
        _OpenFile = new ProfilerReportFile(path);
        ProfilerReportService.SetReportFile(_OpenFile);
    }
}

public class RemotingLeasedObject : MarshalByRefObject
{
    /// <summary>
    /// The base lease is kept, but its initial time, renewal-on-call time and sponsorship timeout
    /// are each set to one hour.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
        lease.InitialLeaseTime = TimeSpan.FromHours(1);
        lease.RenewOnCallTime = TimeSpan.FromHours(1);
        lease.SponsorshipTimeout = TimeSpan.FromHours(1);
        return lease;
    }
}
