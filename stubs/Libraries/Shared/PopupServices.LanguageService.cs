// Stands in for the GUI library's popup and GUI-thread services (PopupServices): the language service's members.
using System;

public static partial class PopupServices
{
    public static PopupServiceHost Instance { get; } = new PopupServiceHost();

    /// <summary>The style resources of the popups; the stand-in popups use none.</summary>
    public static object GetResources() => null;
}

/// <summary>The popup services of the running IDE.</summary>
public partial class PopupServiceHost
{
    readonly GuiThreadInvoker invoker = new GuiThreadInvoker();

    public GuiThreadInvoker GetGuiThreadInvoker() => invoker;
}

/// <summary>Runs a call on the GUI thread. Here the caller's thread plays the GUI thread, so the call runs at once.</summary>
public partial class GuiThreadInvoker
{
    public T Get<T>(Func<T> func) => func();
}
