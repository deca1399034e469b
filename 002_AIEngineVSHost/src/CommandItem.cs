using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB.VSPackage;

/// <summary>
/// A package command: invoking it runs Execute, and it is shown and enabled while both its
/// project-specific flag (VisibleForProject) and its UI context (IsEnabled) allow it. A command without a UI
/// context (UiContext is empty) follows VisibleForProject alone.
/// </summary>
internal abstract class CommandItem : MenuCommand, UIContextListener
{
    protected readonly VisualGDBPackageCommon Package;

    /// <summary>The UI context that shows the command, or Guid.Empty.</summary>
    public readonly Guid UiContext;

    private bool visibleForProject = true;

    private bool contextActive = true;

    protected CommandItem(VisualGDBPackageCommon package, CommandID id, string uiContext)
        : base((sender, e) => ((CommandItem)sender).Run(), id)
    {
        Package = package;
        UiContext = uiContext == null ? Guid.Empty : new Guid(uiContext);
    }

    public bool VisibleForProject
    {
        get { return visibleForProject; }
        set { visibleForProject = value; UpdateState(); }
    }

    public bool IsEnabled
    {
        get { return contextActive; }
        set { contextActive = value; UpdateState(); }
    }

    private void UpdateState()
    {
        Visible = Enabled = visibleForProject && contextActive;
    }

    public abstract void Execute();

    private void Run()
    {
        try
        {
            Execute();
        }
        catch (Exception ex)
        {
            ErrorReporter.x(ex);
        }
    }
}

/// <summary>
/// A command of the project node's context menu, shown by its UI context.
/// </summary>
internal abstract class ProjectNodeCommand : CommandItem
{
    protected ProjectNodeCommand(VisualGDBPackageCommon package, CommandID id, string uiContext)
        : base(package, id, uiContext)
    {
    }
}

/// <summary>
/// An entry of a list that a menu or combo box shows by its ToString().
/// </summary>
internal abstract class CommandItem2
{
}

/// <summary>
/// A hierarchy of the package's own whose items have no automation object.
/// </summary>
internal interface HierarchyItem : IVsHierarchy
{
}

/// <summary>
/// The selection of one item of a HierarchyItem.
/// </summary>
internal class HierarchyItemSelection
{
    public readonly HierarchyItem Hierarchy;

    public readonly uint ItemId;

    public HierarchyItemSelection(HierarchyItem hierarchy, uint itemId)
    {
        Hierarchy = hierarchy;
        ItemId = itemId;
    }
}
