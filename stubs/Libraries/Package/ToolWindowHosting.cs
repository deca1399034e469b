// Stand-in for the GUI library's tool-window hosting contracts (DravidorDevGUI, Dravidor.GUI.Portable.AttachedProperties): the
// pane callbacks, the portable window content with its focus states, focus roles and the theming service.
using System;
using System.Windows;
using System.Windows.Controls;
using DravidorDevGUI;

/// <summary>The content of a tool window that the GUI library hosts (ToolWindowHost).</summary>
public partial interface IPortableToolWindow
{
    object Control { get; }
    string Name { get; }
    event EventHandler TitleChanged;
    void OnFocusStateChanged(FocusState state);
}

/// <summary>The plain base of the portable models stood in for here: no control of their own, a fixed name.</summary>
public abstract partial class PortableToolWindow : IPortableToolWindow
{
    public object Control { get; protected set; }
    public string Name { get; protected set; }
    public FocusState FocusState { get; private set; }
    public event EventHandler TitleChanged;

    protected PortableToolWindow()
    {
        Name = GetType().Name;
    }

    public void OnFocusStateChanged(FocusState state) => FocusState = state;

    protected void SetName(string name)
    {
        Name = name;
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace DravidorDevGUI
{
    public enum FocusState
    {
        Hidden,
        Active,
    }

    public partial class TitleChangedEventArgs : EventArgs
    {
        public string title;
    }

    /// <summary>The callbacks that the IDE's window frame makes on the element it hosts.</summary>
    public partial interface IToolWindowPane
    {
        bool IsEnabled { get; }
        FrameworkElement HostElement { get; }
        event EventHandler<TitleChangedEventArgs> TitleChanged;
        void OnShownViaMenuCommand();
        void OnToolWindowActivating();
        void OnToolWindowVisibilityChanged(bool shown);
        void OnWindowDisablingFromArbitraryThread();
        void SetLoadInProgressStatus(bool isThisControlLoading);
    }

    /// <summary>Raised by the package when the IDE shuts down.</summary>
    public partial interface IShellEventSource
    {
        event EventHandler Closing;
    }

    public enum InvokerPriority
    {
        Background,
        Normal,
    }

    /// <summary>Runs actions on the GUI thread: posted ones run later, in order.</summary>
    public partial class GuiInvoker
    {
        public void Post(Action action, InvokerPriority priority) => System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(action, priority == InvokerPriority.Background ? System.Windows.Threading.DispatcherPriority.Background : System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>The theme of the IDE as applied to the library's controls. Plain stand-in: the controls keep their look.</summary>
    public partial class ThemingSupport
    {
        public ThemingSupport ThemingEngine => this;
        public GuiInvoker Invoker { get; } = new GuiInvoker();

        public void ThemeControl(Control control)
        {
        }

        public void Install(Control control)
        {
        }
    }
}

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public enum AdvancedFocusRole
    {
        None,
        PrimaryTarget,
    }

    /// <summary>Marks the element that focus requests on a host go to, and moves focus there.</summary>
    public static partial class AdvancedFocusManager
    {
        public static readonly DependencyProperty AdvancedFocusRoleProperty = DependencyProperty.RegisterAttached("AdvancedFocusRole", typeof(AdvancedFocusRole), typeof(AdvancedFocusManager), new PropertyMetadata(AdvancedFocusRole.None));

        public static void SetAdvancedFocusRole(DependencyObject element, AdvancedFocusRole role) => element.SetValue(AdvancedFocusRoleProperty, role);

        public static void FocusOnPrimaryTarget(Control control)
        {
            if ((AdvancedFocusRole)control.GetValue(AdvancedFocusRoleProperty) == AdvancedFocusRole.PrimaryTarget)
                control.Focus();
        }
    }
}
