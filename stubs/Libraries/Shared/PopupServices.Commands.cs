// Stand-in for the GUI library's popup services (PopupServices): the members the command files call.
using System;
using System.Threading;

public static partial class PopupServices
{
    /// <summary>Runs the action on the GUI thread: posted to the current synchronization context, or run at once without one.</summary>
    public static void c2(Action action)
    {
        SynchronizationContext context = SynchronizationContext.Current;
        if (context == null)
            action();
        else
            context.Post(state => action(), null);
    }
}
