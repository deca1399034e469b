/*
 * Routes Visual Studio menu commands and keeps selection, startup-project and UI-context state for
 * a package. The router's constructor adds a placeholder MenuCommand for each CommandEntry that
 * passes IsAvailable under flags read from the current user's registry. Later Register* calls swap
 * each placeholder for the real command through ReplaceCommand. As an IVsSelectionEvents sink, the
 * router tracks the selected hierarchy, the startup project and a solution-building flag, and it
 * switches IsEnabled on commands bound to UI-context cookies. ApplyStartupProjectChange then lets
 * each kept ProjectSpecificCommand recompute VisibleForProject from the startup project's settings
 * state.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

/// <summary>
/// A CommandItem whose VisibleForProject is recomputed on each startup-project change, but only if
/// RegisterCommand kept it in the router's project list.
/// </summary>
internal abstract class ProjectSpecificCommand : CommandItem
{
    /// <summary>
    /// Read by the switch in ApplyProjectSpecificVisibility and by the filter in RegisterCommand;
    /// None and Never match no switch case, so they leave visibility unchanged.
    /// </summary>
    public enum VisibilityMode
    {
        None,
        Enabled,
        Active,
        Supported,
        Hidden,
        Always,
        Unsupported,
        Linux,
        Custom,
        Never
    }

    protected IdePackageHost Project;
    public readonly VisibilityMode Visibility;
    public readonly bool IsPreview;

    /// <summary>
    /// Every protected overload funnels here; the base receives package.m_Package, while the host
    /// itself is kept in Project for subclasses.
    /// </summary>
    private ProjectSpecificCommand(IdePackageHost package, VisibilityMode visibilityMode, bool isPreview, CommandID id, string uiContext)
    : base(package.m_Package, id, uiContext)
    {
        this.Project = package;
        this.Visibility = visibilityMode;
        this.IsPreview = isPreview;
    }

    /// <summary>
    /// The group GUID is CommandSetGuids.ProjectCommands and the enum value becomes the numeric
    /// command id.
    /// </summary>
    protected ProjectSpecificCommand(IdePackageHost package, VisibilityMode visibilityMode, bool isPreview, CommandSetKind command, string uiContext)
    : this(package, visibilityMode, isPreview, new CommandID(CommandSetGuids.ProjectCommands, (int)command), uiContext)
    {
    }

    /// <summary>
    /// The group GUID comes from the GUID attribute of the PackageCommandSet enum type itself.
    /// </summary>
    protected ProjectSpecificCommand(IdePackageHost package, VisibilityMode visibilityMode, bool isPreview, PackageCommandSet command, string uiContext)
    : this(package, visibilityMode, isPreview, new CommandID(typeof(PackageCommandSet).GUID, (int)command), uiContext)
    {
    }

    protected ProjectSpecificCommand(IdePackageHost package, VisibilityMode visibilityMode, bool isPreview, ToolCommandSet command, string uiContext)
        : this(package, visibilityMode, isPreview, new CommandID(typeof(ToolCommandSet).GUID, (int)command), uiContext)
    {
    }

    /// <summary>
    /// Active is true for NOT_GDB, which Enabled excludes, so these two modes are near opposites.
    /// Supported, Unsupported and Linux all require BUILD_MYSELF plus a helper check on the
    /// settings. Hidden and Always are filtered once at registration and keep whatever value they
    /// had.
    /// </summary>
    public virtual void ApplyProjectSpecificVisibility(SettingsState kind, VisualGDB.VisualGDBProjectSettings2 projectSettings, bool androidEnabled)
    {
        switch (Visibility)
        {
            case ProjectSpecificCommand.VisibilityMode.Enabled:
                // True for every state except Unknown and NOT_GDB.
                VisibleForProject = (kind != SettingsState.Unknown && kind != SettingsState.NOT_GDB);
                break;
            case ProjectSpecificCommand.VisibilityMode.Active:
                VisibleForProject = (kind == SettingsState.XC_BSP_OTHER || kind == SettingsState.NOT_GDB || kind == SettingsState.OTHER);
                break;
            case ProjectSpecificCommand.VisibilityMode.Supported:
                VisibleForProject = (kind == SettingsState.BUILD_MYSELF && ProjectConfigHelper.d(projectSettings));
                break;
            case ProjectSpecificCommand.VisibilityMode.Unsupported:
                VisibleForProject = (kind == SettingsState.BUILD_MYSELF && ProjectConfigHelper.f(projectSettings));
                break;
            case ProjectSpecificCommand.VisibilityMode.Linux:
                VisibleForProject = (kind == SettingsState.BUILD_MYSELF && ProjectConfigHelper.a(projectSettings));
                break;
            case ProjectSpecificCommand.VisibilityMode.Custom:
                VisibleForProject = androidEnabled;
                break;
            case ProjectSpecificCommand.VisibilityMode.Hidden:
            case ProjectSpecificCommand.VisibilityMode.Always:
                break;
        }
    }
}

/// <summary>
/// Owns the placeholder table, the UI-context listener table and the selection-event subscription;
/// Dispose must run to undo the subscription.
/// </summary>
class ProjectCommandRouter : IVsSelectionEvents, IDisposable
{
    readonly OleMenuCommandService mcs;

    /// <summary>
    /// Cookie from AdviseSelectionEvents; Dispose zeroes it so a second Dispose does nothing.
    /// </summary>
    uint sepCookie;
    /// <summary>
    /// Cookie of the context whose activation OnCmdUIContextChanged copies into IsSolutionBuilding.
    /// </summary>
    uint solutionBuildingCookie;
	/// <summary>
	/// Computed once in the constructor; they gate both placeholder creation and RegisterCommand's
	/// filter.
	/// </summary>
	readonly bool registerExpertMenus, registerAndroidMenus, androidEnabled;

    readonly IVsMonitorSelection sel;

    /// <summary>
    /// Holds only commands that passed RegisterCommand's filter, so filtered-out commands are never
    /// made visible again by startup changes.
    /// </summary>
    protected List<ProjectSpecificCommand> projectCommands = new List<ProjectSpecificCommand>();
    /// <summary>
    /// Each listener gets Write(projectSettings) after the project commands are updated.
    /// </summary>
    protected List<StartupProjectListener> startupListeners = new List<StartupProjectListener>();

    public struct StartupProjectInfo
    {
        public IVsHierarchy Hierarchy;
        public EnvDTE.Project Project;

        public StartupProjectInfo(IVsHierarchy hierarchy, EnvDTE.Project project)
        {
            this.Hierarchy = hierarchy;
            this.Project = project;
        }
    }

    StartupProjectInfo m_StartupProject;
    public event Action<StartupProjectInfo> StartupProjectChanged;

    public StartupProjectInfo CurrentStartupProject
    {
        get { return m_StartupProject; }
        private set { m_StartupProject = value; }
    }

    bool m_IsSolutionBuilding;
    IVsHierarchy m_SelectedVsHierarchy;
    /// <summary>
    /// Several commands may share one cookie, so each cookie maps to a list and they all flip
    /// together.
    /// </summary>
    Dictionary<uint, List<UIContextListener>> listenersByCookie = new Dictionary<uint, List<UIContextListener>>();
	/// <summary>
	/// Keyed by CommandID; an entry lives here only until a real command with the same id is
	/// registered.
	/// </summary>
	Dictionary<CommandID, MenuCommand> placeholderCommands = new Dictionary<CommandID, MenuCommand>();

	public ProjectCommandRouter(OleMenuCommandService ms, IVsMonitorSelection iVsMonitorSelection, CommandEntry[] commands)
    {
        mcs = ms;
        sel = iVsMonitorSelection;
        // The returned cookie is what Dispose needs to unsubscribe.
        sel.AdviseSelectionEvents(this, out sepCookie);

        // Only the cookie of this context is stored, and it is compared in OnCmdUIContextChanged.
        Guid solutionBuildingGuid = new Guid("{ADFC4E60-0397-11D1-9F4E-00A0C911004F}");

        sel.GetCmdUIContextCookie(ref solutionBuildingGuid, out solutionBuildingCookie);

        // The flags stay Unknown when the value is absent, is not an int, or the registry read
        // throws.
        SettingsFlags.SettingsFlag flags = SettingsFlags.SettingsFlag.Unknown;

        try
        {
            // CreateSubKey opens the key, creating it if missing; the stored int is XORed with a
            // fixed mask before it is treated as flags.
            object _ = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings").GetValue("FlagsV4");            
            if (_ is int)
                flags = (SettingsFlags.SettingsFlag)((int)_ ^ unchecked((int)0xec951928));
        }
        catch
        {
        }

        registerExpertMenus = (flags & SettingsFlags.SettingsFlag.AllowExperiencedMenus) != 0;
        registerAndroidMenus = (flags & SettingsFlags.SettingsFlag.AllowAndroidMenus) != 0;
        androidEnabled = IdePackageHost.IsAndroidEnabled;

        // For an entry whose Source is PackageCommandSet.SolutionMenu, the id is
        // typeof(PackageCommandSet).GUID plus that member's integer value, the same id the
        // router's other CommandID builders produce.
        foreach (var cmd in commands)
        {
            if (cmd.IsAvailable(registerExpertMenus, registerAndroidMenus, androidEnabled))
            {
                var id = new CommandID(cmd.Source.GetType().GUID, Convert.ToInt32(cmd.Source));
                var mc = new MenuCommand(OnMenuInvoke, id);
                // The indexer assignment means a duplicate entry overwrites the earlier
                // placeholder in the table.
                placeholderCommands[id] = mc;
                mcs.AddCommand(mc);
            }
        }
    }

    public event Action CommandExecuted;

    /// <summary>
    /// CommandExecuted fires before the check. If the placeholder is still registered, an exception
    /// is thrown and reported. Otherwise GlobalInvoke re-dispatches the id so the replacing command
    /// runs.
    /// </summary>
    private void OnMenuInvoke(object sender, EventArgs e)
    {
        try
        {
            CommandExecuted?.Invoke();

            MenuCommand mc = sender as MenuCommand;
            if (placeholderCommands.ContainsKey(mc.CommandID) || mcs.FindCommand(mc.CommandID) == mc)
                throw new Exception(string.Format("Command for {0} was not replaced!", mc.CommandID));
            mcs.GlobalInvoke(mc.CommandID);
        }
        catch (Exception ex)
        {
            ErrorReporter.x(ex);
        }
    }

    public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
    {
        try
        {
            // A cookie that no command was bound to is ignored. Exceptions are swallowed so the
            // solution-building tracking below still runs.
            if (listenersByCookie.TryGetValue(dwCmdUICookie, out var listeners) && listeners != null)
            {
                // A nonzero fActive enables every listener bound to this cookie.
                foreach (var cmd in listeners)
                    cmd.IsEnabled = fActive != 0;
            }
        }
        catch
        {
        }

        // This check runs even when no listener was bound to the cookie.
        if (dwCmdUICookie == solutionBuildingCookie)
            IsSolutionBuilding = fActive != 0;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Other element ids are ignored. A new value that is null or not a hierarchy still raises
    /// StartupProjectChanged, with both fields null.
    /// </summary>
    public int OnElementValueChanged(uint elementid, object varValueOld, object varValueNew)
    {
        if (elementid == (uint)VSConstants.VSSELELEMID.SEID_StartupProject)
        {
            object extObject = null;
            IVsHierarchy vsHierarchy = varValueNew as IVsHierarchy;
            // The project is the root item's ExtObject; if that is not an EnvDTE.Project, Project
            // is null.
            vsHierarchy?.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);
            InformStartupProjectChanged(vsHierarchy, extObject as EnvDTE.Project);
        }
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The info is stored before the event fires, so handlers reading CurrentStartupProject already
    /// see it.
    /// </summary>
    void InformStartupProjectChanged(IVsHierarchy vsHierarchy, EnvDTE.Project project)
    {
        var info = new StartupProjectInfo(vsHierarchy, project);
        CurrentStartupProject = info;
        StartupProjectChanged?.Invoke(info);
    }

    public IVsHierarchy SelectedHierarchy
    {
        get { return m_SelectedVsHierarchy; }
        private set { m_SelectedVsHierarchy = value; }
    }

    public bool IsSolutionBuilding
    {
        get { return m_IsSolutionBuilding; }
        private set { m_IsSolutionBuilding = value; }
    }

    /// <summary>
    /// Only the new hierarchy is kept; item ids and multi-selection are ignored, and it may be
    /// null.
    /// </summary>
    public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld,
              ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew,
              ISelectionContainer pSCNew)
    {
        SelectedHierarchy = pHierNew;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the selected item's ExtObject. If there is none and the hierarchy is a
    /// HierarchyItem, it returns a HierarchyItemSelection. It returns null when nothing is selected
    /// or anything throws.
    /// </summary>
    public object GetSelectedItem()
    {
        try
        {
            object project = null;
            sel.GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out var _, out IntPtr ppSC);
            // The selection hands out references of its own, released once the hierarchy is wrapped.
            if (ppSC != IntPtr.Zero)
                Marshal.Release(ppSC);
            if (ppHier != IntPtr.Zero)
            {
                IVsHierarchy vsHierarchy = Marshal.GetTypedObjectForIUnknown(ppHier, typeof(IVsHierarchy)) as IVsHierarchy;
                // The wrapper holds its own reference, so the raw pointer's reference can be
                // dropped here.
                Marshal.Release(ppHier);
                vsHierarchy?.GetProperty(pitemid, (int)__VSHPROPID.VSHPROPID_ExtObject, out project);
                if (project == null && vsHierarchy is HierarchyItem item) 
                    return new HierarchyItemSelection(item, pitemid);
            }
            return project;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removing the placeholder first keeps the service from holding two commands with one id;
    /// commands without a placeholder are just added.
    /// </summary>
    void ReplaceCommand(MenuCommand command)
    {
        if (placeholderCommands.TryGetValue(command.CommandID, out var old))
        {
            placeholderCommands.Remove(command.CommandID);
            mcs.RemoveCommand(old);
        }
        mcs.AddCommand(command);
    }

    /// <summary>
    /// An empty GUID or a failed cookie lookup leaves the command unbound. The current state is
    /// read at once because change notifications only report later transitions.
    /// </summary>
    void SetCommandVisibilityForUiCookie(Guid uiContext, UIContextListener cmd)
    {
        if (uiContext == Guid.Empty)
            return;
        uint cookie;
        if (sel.GetCmdUIContextCookie(ref uiContext, out cookie) < 0)
            return;
        if (listenersByCookie.ContainsKey(cookie))
            listenersByCookie[cookie].Add(cmd);
        else
            listenersByCookie[cookie] = new List<UIContextListener>() { cmd };
        int activeRaw;
        if (sel.IsCmdUIContextActive(cookie, out activeRaw) >= 0) 
            cmd.IsEnabled = activeRaw != 0;
    }

    /// <summary>
    /// The first matching rule wins: preview needs Android enabled, Hidden needs expert menus,
    /// Always needs Android menus. For example, a Hidden command without expert menus gets
    /// VisibleForProject false and never enters projectCommands. Filtered or not, every command
    /// still replaces its placeholder and is bound to its UI context.
    /// </summary>
    public void RegisterCommand(CommandItem cmd)
    {
        if (cmd is ProjectSpecificCommand projectCommand)
        {
            if (projectCommand.IsPreview && !androidEnabled)
                projectCommand.VisibleForProject = false;
            else if (projectCommand.Visibility == ProjectSpecificCommand.VisibilityMode.Hidden && !registerExpertMenus)
                projectCommand.VisibleForProject = false;
            else if (projectCommand.Visibility == ProjectSpecificCommand.VisibilityMode.Always && !registerAndroidMenus)
                projectCommand.VisibleForProject = false;
            else
                projectCommands.Add(projectCommand);
        }
        ReplaceCommand(cmd);
        SetCommandVisibilityForUiCookie(cmd.UiContext, cmd);
    }

    /// <summary>
    /// ActionCommand uses VisibilityMode.None and is not preview, so it always joins
    /// projectCommands, and its visibility switch changes nothing.
    /// </summary>
    public void RegisterProjectCommand(IdePackageHost host, PackageCommandSet id, Action<IdePackageHost> action)
    {
        RegisterCommand(new ActionCommand(host, id, action));
    }

    /// <summary>
    /// Node commands skip the project filter and list but still get UI-context binding.
    /// </summary>
    public void RegisterNodeCommand(ProjectNodeCommand command)
    {
        ReplaceCommand(command);
        SetCommandVisibilityForUiCookie(command.UiContext, command);
    }

    /// <summary>
    /// No UI-context binding; the command only replaces its placeholder.
    /// </summary>
    public void RegisterSimpleCommand(SimpleCommand cmd)
    {
        ReplaceCommand(cmd);
    }

    /// <summary>
    /// Each command in the batch replaces its own placeholder; none are bound to UI contexts.
    /// </summary>
    public void RegisterCommandBatch(CommandBatch batch)
    {
        foreach (MenuCommand mc in batch.Commands)
            ReplaceCommand(mc);
    }

    public void Dispose()
    {
        if (sel != null)
            if (sepCookie != 0)
            {
                sel.UnadviseSelectionEvents(sepCookie);
                sepCookie = 0;
            }
    }

    /// <summary>
    /// Project commands are updated before listeners. Any exception stops the remaining updates and
    /// is logged with a message.
    /// </summary>
    public void ApplyStartupProjectChange(SettingsState kind, VisualGDB.VisualGDBProjectSettings2 projectSettings)
    {
        try
        {
            foreach (ProjectSpecificCommand cmd in projectCommands)
                cmd.ApplyProjectSpecificVisibility(kind, projectSettings, androidEnabled);
            foreach (var listener in startupListeners)
                listener.Write(projectSettings);
        }
        catch (Exception ex)
        {
            Diagnostics2.Default2.c(ex, "failed to handle startup project change");
        }
    }

    public void Initialize()
    { 
    }

    /// <summary>
    /// Added straight to the service, not through ReplaceCommand; its handler leads to
    /// FireCommandExecuted.
    /// </summary>
    public void AddSolutionMenuCommand()
    {
        CommandID id = new CommandID(typeof(PackageCommandSet).GUID, (int)PackageCommandSet.SolutionMenu);
        mcs.AddCommand(new MenuCommand(OnSolutionMenuCommand, id));
    }

    /// <summary>
    /// Polls the current startup project and raises the change only when its EnvDTE project differs
    /// by reference from the stored one. A null hierarchy or a failed property read raises nothing,
    /// unlike OnElementValueChanged.
    /// </summary>
    public void HandleStartupProjectChange()
    {
        try
        {
            object varValue;
            if (ErrorHandler.Succeeded(sel.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_StartupProject, out varValue)))
            {
                IVsHierarchy vsHierarchy = varValue as IVsHierarchy;
                if (vsHierarchy != null && ErrorHandler.Succeeded(vsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var extObject)))
                {
                    EnvDTE.Project project = extObject as EnvDTE.Project;
                    if (project != CurrentStartupProject.Project)
                        InformStartupProjectChanged(vsHierarchy, project);
                }
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.u.c(ex, "failed to handle startup project change");
        }
    }

    void OnSolutionMenuCommand(object sender, EventArgs e)
    {
        PopupServices.c2(FireCommandExecuted);
    }

    void FireCommandExecuted()
    {
        CommandExecuted?.Invoke();
    }

    /// <summary>
    /// Execute passes the host stored in Project to the delegate.
    /// </summary>
    private class ActionCommand : ProjectSpecificCommand
    {
        private readonly Action<IdePackageHost> action;

        public ActionCommand(IdePackageHost host, PackageCommandSet id, Action<IdePackageHost> action)
            : base(host, ProjectSpecificCommand.VisibilityMode.None, false, id, null)
        {
            this.action = action;
        }

        public override void Execute()
        {
            action(Project);
        }
    }
}

/// <summary>
/// Pairs a command enum value with the rule the router's constructor checks before adding a
/// placeholder.
/// </summary>
public struct CommandEntry
{
    public object Source;
    public CommandAvailability Availability;

    public CommandEntry(object source, CommandAvailability availability = CommandAvailability.Always)
    {
        Source = source;
        Availability = availability;
    }

    /// <summary>
    /// Never and Disabled both give false; Always and any unlisted value give true.
    /// </summary>
    public bool IsAvailable(bool expertMenus, bool androidMenus, bool androidEnabled)
    {
        switch (Availability)
        {
            case CommandAvailability.Never:
                return false;
            case CommandAvailability.ExpertOnly:
                return expertMenus;
            case CommandAvailability.AndroidMenusOnly:
                return androidMenus;
            case CommandAvailability.AndroidOnly:
                return androidEnabled;
            case CommandAvailability.Disabled:
                return false;
            default:
                return true;
        }
    }
}
