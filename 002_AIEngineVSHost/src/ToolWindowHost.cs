using System;

public partial class ToolWindowHost<TControl>
{
    /// <summary>When the IDE shuts down, the inner control lets go of what it holds.</summary>
    void OnToolWindowClosed()
    {
        (InnerControl as IDisposable)?.Dispose();
    }
}
