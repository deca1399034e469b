/*
 * Keeps a table of the solution's projects, keyed by project path without regard to case, and
 * answers which project and which compiler-argument back-end apply to a given file. Each entry is
 * a wrapper that holds the project's source-file set, its profile and an optional back-end. Visual
 * Studio load, close, rename, hierarchy and configuration events attach, detach or reattach
 * wrappers. A background thread polls every wrapper about once a second and collects the reattach
 * requests they raise, and NotifyChanged posts those requests to the message queue. The table is
 * shared by the IDE-side handlers and that thread and is guarded by its own lock, while wrapper
 * disposal and subscriber callbacks run outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.Shell.Interop;
using CppLanguageService;
using Microsoft.VisualStudio;
using CppProjectEngine.Interfaces;
using EnvDTE80;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VisualGDB.Interfaces.Plugins;
using System.Threading;

/// <summary>
/// Advised for solution update events in the constructor and unadvised in Dispose through
/// updateEventsCookie. Of those callbacks, only OnActiveProjectCfgChange does any work, and only
/// when isLegacyVs is set.
/// </summary>
class ProjectTracker : IDisposable, IVsUpdateSolutionEvents, IMultiProjectInformationProvider
{
    readonly zb2 profileProvider;
    readonly EnvDTE.DTE dte;
    readonly IProjectResolver projectFactory;
    readonly xg4 backEndFactory;
    readonly ExtentProvider logger;
    readonly CppLanguageServiceObject languageService;
    readonly IVsSolution solution;
    readonly IVsSolutionBuildManager buildManager;
    readonly EnvDTE.ProjectItemsEvents projectItemsEvents;
    readonly bool isLegacyVs;
    /// <summary>
    /// Set by Dispose. MonitorProjects waits on it with a one-second timeout, so the same event
    /// both paces the polling loop and ends it.
    /// </summary>
    readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
    /// <summary>
    /// Keys are full project paths compared without regard to case, so paths that come from
    /// GetMkDocument, DTE or callers find the same entry whatever their casing. Every read and
    /// write of this table happens inside lock(projects).
    /// </summary>
    readonly Dictionary<string, ProjectWrapper> projects = new Dictionary<string, ProjectWrapper>(StringComparer.InvariantCultureIgnoreCase);
    readonly Thread backgroundThread;
    /// <summary>
    /// Used as a set, since the bool value is never read. It holds hierarchies whose active
    /// configuration could not be found yet. OnSolutionOpened drains it and retries them,
    /// OnSolutionClosed clears it, and DetachProject removes a hierarchy that closes before it was
    /// retried.
    /// </summary>
    private Dictionary<IVsHierarchy, bool> pendingProjects = new Dictionary<IVsHierarchy, bool>();

    public const string ConfigDirectoryName = ".visualgdb";

    /// <summary>
    /// Zero means not advised. Dispose unadvises only when the value is nonzero and then resets it,
    /// so a second Dispose skips the call.
    /// </summary>
    uint updateEventsCookie;
    /// <summary>
    /// Set by FindProjectForFile on a unique or priority match and by GetProjectByPath when
    /// remember is true. GetActiveCompilerArgs uses it whenever the table does not hold exactly one
    /// project.
    /// </summary>
    string lastUsedProjectPath;
    /// <summary>
    /// Set by SetDebugSessionProject. FindProjectForFile falls back to this project's wrapper when
    /// no tracked project contains the file.
    /// </summary>
    string debugSessionProjectPath;
    bool isEnabled;

    /// <summary>
    /// Setter only. It calls languageService.InnerService.d with the new value and
    /// SolutionDirectory only on a real transition, because a repeated assignment of the same value
    /// returns early. Attach, detach and DetachAllProjects can therefore assign freely.
    /// </summary>
    private bool IsEnabled
    {
        set
        {
            if (isEnabled == value)
                return;
            languageService.InnerService.d(value, SolutionDirectory);
            isEnabled = value;
        }
    }

    public ProjectTracker(CppLanguageServiceObject languageService, EnvDTE.DTE dte, zb2 profileProvider, xg4 backEndFactory)
    {
        // Subscribed to OnSettingsRequested before any other field is set, so the handler can run
        // only once the constructor has finished wiring everything.
        languageService.InnerService.e2.g(new EventHandler<kl4>(OnSettingsRequested));

        this.profileProvider = profileProvider;
        this.dte = dte;
        this.backEndFactory = backEndFactory;
        this.languageService = languageService;
        logger = languageService.LogManager.n(kh2.Component.dz);
        projectFactory = new VcxprojProjectWizard();

        if (dte.Version == "8.0" || dte.Version == "9.0")
            isLegacyVs = true; //VS2005 and 2008 do not fire IVsSelectionEvents.OnElementValueChanged when build configuration changes
        // The DTE object is cast to the OLE IServiceProvider so that a managed ServiceProvider can
        // query IDE services. The results are cast with as, so solution or buildManager is null if
        // a service is unavailable.
        var serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
        solution = serviceProvider.GetService(typeof(SVsSolution)) as IVsSolution;
        buildManager = serviceProvider.GetService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager;
        buildManager.AdviseUpdateSolutionEvents(this, out updateEventsCookie);
        // The ProjectItemsEvents object is kept in a field so that Dispose removes OnItemRenamed
        // from the same object it was added to.
        projectItemsEvents = (this.dte.Events as Events2).ProjectItemsEvents;
        projectItemsEvents.ItemRenamed += OnItemRenamed;


        // Each of these four subscriptions to ProjectLoadMonitor is removed again in Dispose, with
        // the same handler pairing.
        languageService.ProjectLoadMonitor.e_2 += new Action<IVsHierarchy, bool>(OnProjectLoaded);
        languageService.ProjectLoadMonitor.i_2 += new Action<IVsHierarchy, bool>(OnProjectClosing);
        languageService.ProjectLoadMonitor.c_2 += OnSolutionOpened;
        languageService.ProjectLoadMonitor.b_2 += OnSolutionClosed;

        // The polling thread starts last, after every field that it and the event handlers read
        // has been assigned.
        backgroundThread = new Thread(MonitorProjects);
        backgroundThread.Start();
    }

    /// <summary>
    /// Has an effect only when isLegacyVs is set; otherwise it returns at once. It lists the
    /// projects loaded in the solution, filtered by VS_CPP_PROJECT_GUID, and feeds each one to
    /// OnProjectLoaded as if it had just loaded.
    /// </summary>
    public void AddExistingProjects()
    {
        if (!isLegacyVs)
            return;

        // Copied into a local because GetProjectEnum takes the type GUID by ref.
        var type = VS_CPP_PROJECT_GUID;
        if (ErrorHandler.Succeeded(solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref type, out IEnumHierarchies hierarchies)) && hierarchies != null)
        {
            var hierarchyBuffer = new IVsHierarchy[1];
            // Fetches one hierarchy per call. The loop stops at the first failed HRESULT, at a
            // batch that returns fewer than one item, or at a null entry.
            while (ErrorHandler.Succeeded(hierarchies.Next(1, hierarchyBuffer, out uint count)) && count == 1 && hierarchyBuffer[0] != null)
                OnProjectLoaded(hierarchyBuffer[0], false);
        }
    }

    /// <summary>
    /// Body of backgroundThread. WaitOne(1000) returns false on timeout, so a pass runs roughly
    /// every second until stopEvent is set. Each pass takes a snapshot of the wrappers under the
    /// lock and runs their background work outside it. It then hands the wrappers that hold a
    /// ReattachRequest to NotifyChanged.
    /// </summary>
    void MonitorProjects()
    {
        while (!stopEvent.WaitOne(1000, false))
        {
            try
            {
                List<ProjectWrapper> wrappers;

                // The snapshot lets attach and detach change the table while this pass is still
                // working through the copied wrappers.
                lock (projects)
                    wrappers = projects.Values.ToList();

                foreach (var project in wrappers)
                {
                    // Each wrapper has its own try, so one failing project does not keep the
                    // others from running in the same pass.
                    try
                    {
                        project.RunBackgroundWork();  //IMPORTANT: do not insert any locks here, as it might call user code!
                    }
                    catch (Exception ex)
                    {
                        logger.b_2(ex, "while trying to update compiler flags for a project", LogSeverity.Error);
                    }
                }

                // A wrapper keeps its ReattachRequest until it is replaced, so it is queued again
                // on every pass until the posted reattach runs. The needsInitialization check in
                // NotifyChanged keeps those repeats from reattaching it twice.
                var pending = wrappers.Select(p => new PendingEntry(p)).Where(p => p.Request != null).ToList();
                if (pending.Count > 0)
                    NotifyChanged(pending);
            }
            catch (Exception ex)
            {
                logger.b_2(ex, "while trying to update compiler flags for a project", LogSeverity.Error);
            }
        }
    }

    /// <summary>
    /// Handles only physical files. The old full path is rebuilt from the new file's directory and
    /// oldName. For example, the new path C:\p\src\b.cpp with oldName a.cpp gives C:\p\src\a.cpp.
    /// NotifyChanged runs even when the containing project is not tracked.
    /// </summary>
    void OnItemRenamed(EnvDTE.ProjectItem item, string oldName)
    {
        try
        {
            var physicalFileKind = Microsoft.VisualStudio.VSConstants.GUID_ItemType_PhysicalFile.ToString();

            // Kind may carry braces that Guid.ToString's default format lacks, so the braces are
            // trimmed and the strings are compared without regard to case.
            if (StringComparer.InvariantCultureIgnoreCase.Compare(item.Kind.Trim('{', '}'), physicalFileKind) != 0)
                return;

            ProjectWrapper proj;

            lock (projects)
                projects.TryGetValue(item.ContainingProject.FullName, out proj);

            if (proj != null)
            {
                var newName = item.get_FileNames(0);
                proj.OnFileRenamed(Path.Combine(Path.GetDirectoryName(newName), oldName), newName);
            }

            NotifyChanged(null);
        }
        catch (Exception ex)
        {
            logger.b_2(ex, "while handling ItemRenamed event", LogSeverity.Error);
        }
    }

    /// <summary>
    /// Returns null for extensions other than .vcproj and .vcxproj, for a missing or unnamed active
    /// configuration, and for a configuration with no matching entry in the project. Otherwise it
    /// gathers the source files, settles the profile and tries to build a back-end. A back-end that
    /// is created successfully is wrapped directly. Every other outcome yields a HierarchyProject
    /// with no back-end and no profile, which is marked for background initialization when the
    /// project was found eligible.
    /// </summary>
    ProjectWrapper CreateCppProjectWrapper(IVsHierarchy hierarchy, string projectPath, CodeSenseProfile initialProfile)
    {
        var filter = new ConfigNameFilter();
        // Lower-casing lets extensions such as .VCXPROJ pass the check.
        var extension = Path.GetExtension(projectPath).ToLower();
        if (extension != ".vcproj" && extension != ".vcxproj")
            return null;
        var activeCfgs = new IVsProjectCfg[1];
        // If no active configuration is available yet, the hierarchy is parked in pendingProjects.
        // OnSolutionOpened retries it later.
        if (ErrorHandler.Failed(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, activeCfgs)) || activeCfgs[0] == null)
        {
            //Occasionally the startup project is not ready yet
            lock (pendingProjects)
                pendingProjects[hierarchy] = true;

            return null;
        }

        // The canonical name is written straight into filter.ConfigName. It then serves both as
        // the FirstOrDefault predicate below and as the configuration passed to
        // IsExcludedFromBuild. The match is exact string equality with NameIncludingPlatform.
        if (ErrorHandler.Failed(activeCfgs[0].get_CanonicalName(out filter.ConfigName)) || string.IsNullOrEmpty(filter.ConfigName))
            return null;

        hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var project);
        // An unexpected automation object throws. AttachProject catches the exception, logs it and
        // returns false.
        if (!(project is EnvDTE.Project dteProject))
            throw new Exception("Automation object for " + projectPath + " is of an unexpected type");

        var ivcproj = projectFactory.ResolveProject(dte.Solution, dteProject);
        var ivcconfig = ivcproj.Configurations.FirstOrDefault(filter.MatchesConfigName);
        if (ivcconfig == null)
            return null;

        uv4 sources = new LocalSourceFileCollection();
        foreach (var file in ivcproj.AllFileObjects)
        {
            var path = file.FullPath;
            var ext = System.IO.Path.GetExtension(path);
            // Every file with a supported extension is tracked. Its included flag is true only
            // when the file is not excluded from build in the active configuration and also has a
            // source extension. A supported file without a source extension is therefore tracked
            // with the flag false.
            if (languageService.IsSupportedFileExtension(ext))
                sources.AddFile(new DocumentPath(path, null), !file.IsExcludedFromBuild(filter.ConfigName) && languageService.IsSourceFileExtension(ext));
        }

        logger.c_2(string.Format("{0}: found {1} source files", projectPath, sources.Count), LogLevel.Normal);

        var projectHelper = new ProjectHelper(this.projectFactory, solution, dteProject);
        var profile = initialProfile;
        var eligible = false;
        // A profile that a reattach request supplies is used as it is. Otherwise the detection
        // result from profileProvider.f decides. When its akt equals zb2.g.c, the project is
        // marked eligible and keeps a null profile, and RunBackgroundWork completes the work
        // later. Any other result goes through profileProvider.h, which may still produce null.
        if (profile == null)
        {
            var detected = profileProvider.f(dteProject, ivcconfig.NameIncludingPlatform, languageService);
            if (detected.akt == zb2.g.c)
                eligible = true;
            else
                profile = profileProvider.h(detected, languageService);
        }

        if (profile != null)
        {
            try
            {
                // Both properties are expanded in one call, joined by '|' and split apart again.
                // An explicit directory wins, and a relative one is resolved against the project
                // directory. With neither property set, the path goes under the solution
                // directory. For example, solution C:\s\a.sln, project Foo and configuration
                // Debug|Win32 give C:\s\<ConfigDirectoryName>\<CodeDBFolderName>\Foo-Debug-Win32.
                // A base directory alone gives <base>\<CodeDBFolderName>\Foo, with no
                // configuration suffix.
                var codeDBDirParts = (ivcconfig.ExpandMacros("$(DravidorCodeDBDirectoryBase)|$(DravidorCodeDBDirectory)") ?? "").Split('|');
                var codeDBDirBase = codeDBDirParts.TryGet(0);
                var codeDBDir = codeDBDirParts.TryGet(1);
                string codeDbDirectory;
                if (!String.IsNullOrEmpty(codeDBDir))
                {
                    if (!System.IO.Path.IsPathRooted(codeDBDir))
                        codeDBDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectPath), codeDBDir));

                    codeDbDirectory = codeDBDir;
                }
                else if(String.IsNullOrEmpty(codeDBDirBase))
                    codeDbDirectory = Path.GetDirectoryName(dte.Solution.FullName).TrimEnd('\\') + "\\.visualgdb\\" + languageService.Settings.Indexing.Other.CodeDBFolderName + "\\" + ivcproj.Name + "-" + ivcconfig.NameIncludingPlatform.Replace('|', '-');
                else
                {
                    if (!System.IO.Path.IsPathRooted(codeDBDirBase))
                        codeDBDirBase = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectPath), codeDBDirBase));

                    codeDbDirectory = string.Format("{0}\\{1}\\{2}", codeDBDirBase.TrimEnd('\\'), languageService.Settings.Indexing.Other.CodeDBFolderName, ivcproj.Name);
                }

                // A plain C++ project has no advanced project object, so null is passed as the
                // project.
                var environment = new ProjectFrontend(this, projectPath, codeDbDirectory, null);
                var backEnd = backEndFactory.a(environment, sources, profile);
                // A null back-end, or an exception caught below, falls through to the wrapper
                // without a back-end at the end of the method.
                if (backEnd != null)
                {
                    return new HierarchyProject(this, hierarchy, projectHelper, ivcconfig, backEnd, sources, profile, false);
                }
            }
            catch (Exception ex)
            {
                logger.b_2(ex, "while trying to create a project back-end for " + projectPath, LogSeverity.Error);
            }
        }
        else
        {
            logger.c_2("Clang IntelliSense not enabled for " + projectPath, LogLevel.Normal);
        }

        if (eligible)
            logger.c_2("Clang IntelliSense will do background initialization for " + projectPath, LogLevel.Normal);

        // Fallback wrapper with a null back-end and a null profile. When eligible is true, its
        // constructor sets both pendingBackgroundInit and queueReloadOnComplete.
        return new HierarchyProject(this, hierarchy, projectHelper, ivcconfig, null, sources, null, eligible);
    }

    /// <summary>
    /// Accepts hierarchies whose type GUID is VS_CPP_PROJECT_GUID or that implement
    /// IClangCodeSenseCompatibleProjectHost, and ignores others. Any wrapper already stored under
    /// the same path is removed and disposed first, and then a new wrapper is built and stored.
    /// Returns true only when a new wrapper ends up in the table; any exception is logged and
    /// yields false.
    /// </summary>
    bool AttachProject(IVsHierarchy hierarchy, List<string> changedFiles = null, ReattachRequest request = null)
    {
        try
        {
            hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out var customProjectGuid);
            if (customProjectGuid != VS_CPP_PROJECT_GUID && !(hierarchy is IClangCodeSenseCompatibleProjectHost))
                return false;

            ProjectWrapper newProject = null;

            ErrorHandler.ThrowOnFailure((hierarchy as IVsProject).GetMkDocument(VSConstants.VSITEMID_ROOT, out var path));

            ProjectWrapper oldProject = null;
            bool stillEnabled;
            // stillEnabled is computed after the removal. If no new wrapper can be built, the
            // enabled state then reflects only the remaining projects; for example, the only
            // project failing to rewrap switches IsEnabled off.
            lock (projects)
            {
                projects.TryGetValue(path, out oldProject);
                projects.Remove(path);
                stillEnabled = projects.Count > 0;
            }

            // The old wrapper is disposed outside the lock, so its back-end teardown does not
            // block lookups from other threads.
            oldProject?.Dispose();

            var why = "";
            if (request != null)
                why = $" (reattach reason: {request.Reason})";

            using (logger.a_2("Wrapping " + path + why, -1, l65.Default))
            {
                // The C++ type GUID takes precedence, even for a hierarchy that also implements
                // the host interface.
                if (customProjectGuid == VS_CPP_PROJECT_GUID)
                    newProject = CreateCppProjectWrapper(hierarchy, path, request?.Profile);
                else if (hierarchy is IClangCodeSenseCompatibleProjectHost projectHost)
                {
                    var project = projectHost.Project;
                    if (project != null)
                    {
                        // The project is initialized before it is asked for its initial profile or
                        // its source files.
                        project.Initialize(languageService.GetCFLAGSFilters(), languageService.InnerService.p4);

                        // When a reattach request carries a profile or a source set, for example
                        // the file set from a TooManyFilesChanged request, those values replace a
                        // fresh query of the project.
                        var prof = request?.Profile ?? project.BuildInitialCodeSenseProfile();
                        var sources = request?.SourceFiles ?? project.GetAllSourceFiles(false);

                        x backEnd = null;
                        if (prof != null)
                        {
                            var solutionFile = dte.Solution.FullName;
                            // With no solution file, FullName is empty and the project path takes
                            // its place. The code database directory is then derived from the
                            // project's own folder.
                            if (solutionFile == "")
                                solutionFile = path;

                            var environment = new ProjectFrontend(this, path, project.GetCodeDatabaseDirectory(Path.GetDirectoryName(solutionFile), languageService.Settings.Indexing.Other.CodeDBFolderName), project);
                            backEnd = backEndFactory.a(environment, sources, prof);
                        }

                        // A SharedProject is created even with a null profile and therefore no
                        // back-end. IsSupported still counts such a wrapper as supported.
                        newProject = new SharedProject(this, hierarchy, project, path, backEnd, sources, prof);
                    }
                }
            }

            if (newProject == null)
            {
                IsEnabled = stillEnabled;
                return false;
            }

            lock (projects)
                projects[path] = newProject;

            IsEnabled = true;

            // Files returned by the old back-end's f_2 during DetachProject are passed to the new
            // back-end's e_2. The argument is null on a first attach.
            newProject.CompilerArgs?.e_2(changedFiles);

            // RequiresReload is set either by UpdateProfile when support starts, by DetachProject
            // when the old back-end's q is false, or by a TooManyFilesChanged request.
            if(request != null && request.RequiresReload)
                languageService.InnerService.i2();
            return true;
        }
        catch (Exception ex)
        {
            logger.b_2(ex, "while trying to extract project compiler arguments", LogSeverity.Error);
            return false;
        }
    }

    /// <summary>
    /// The search runs inside the lock and tries, in order: projects that contain the path; for
    /// paths with "://", a project whose back-end's c_2 accepts the path; and finally the
    /// debug-session project. Every containing project's key and back-end, even a null one, is
    /// added to matchedArgs. Only a unique match or a priority match updates lastUsedProjectPath.
    /// </summary>
    ProjectWrapper FindProjectForFile(string path, List<KeyValuePair<string, x>> matchedArgs = null, StringBuilder log = null)
    {
        lock (projects)
        {
            var matches = new List<ProjectWrapper>();
            bool isUrl = path.Contains("://");
            ProjectWrapper urlMatch = null;

            foreach (var entry in projects)
            {
                if (entry.Value.ContainsFile(path))
                {
                    matches.Add(entry.Value);
                    matchedArgs?.Add(new KeyValuePair<string, x>(entry.Key, entry.Value.CompilerArgs));
                }
                else if (isUrl)
                {
                    if (entry.Value.CompilerArgs?.c_2(path) ?? false)
                        urlMatch = entry.Value;
                }
            }

            // A URL match is used only when no project contains the path. Among several URL
            // matches, the last one enumerated wins.
            if (matches.Count == 0 && isUrl && urlMatch != null)
            {
                log?.Append("matched by URL");
                return urlMatch;
            }

            if (matches.Count == 1)
            {
                log?.Append(string.Format("matched uniquely out of {0}", projects.Count));
                lastUsedProjectPath = matches[0].ProjectPath;
                return matches[0];
            }

            if (matches.Count > 0)
            {
                // When the path is in several projects, those with and without a back-end are
                // split, and the last of each kind enumerated is kept. For example, A with a
                // back-end and B without one give A under PreferClangProjects and B under any
                // other MultipleMatchMode.
                ProjectWrapper withArgs = null;
                ProjectWrapper withoutArgs = null;
                ProjectWrapper result;
                foreach (var match in matches)
                {
                    if (match.CompilerArgs != null)
                        withArgs = match;
                    else
                        withoutArgs = match;
                }

                if (withArgs != null && withoutArgs != null)
                {
                    if (languageService.Settings.Other.MultipleMatchMode == CppProjectEngine.Settings.CppLanguageServiceSettings.MultipleMatchMode.PreferClangProjects)
                        result = withArgs;
                    else
                        result = withoutArgs;
                }
                else
                    result = withArgs ?? withoutArgs;

                lastUsedProjectPath = result.ProjectPath;
                log?.Append(string.Format("priority-matched out of {0} matches", matches.Count));
                return result;
            }

            if (debugSessionProjectPath != null && projects.TryGetValue(debugSessionProjectPath, out var fallback))
            {
                log?.Append("fallback-matched by debug session");
                return fallback;
            }

            return null;
        }
    }

    /// <summary>
    /// Null both when no project matches and when the matched project has no back-end.
    /// </summary>
    public x GetCompilerArgs(string path, List<KeyValuePair<string, x>> matchedArgs = null, StringBuilder log = null)
    {
        return FindProjectForFile(path, matchedArgs, log)?.CompilerArgs;
    }

    /// <summary>
    /// projectPath is filled even when the method returns false. A HierarchyProject still awaiting
    /// background initialization with a queued reload also counts as found, even though it has no
    /// back-end yet.
    /// </summary>
    public bool TryFindProject(string path, out string projectPath, StringBuilder log = null)
    {
        var project = FindProjectForFile(path, null, log);
        projectPath = project?.ProjectPath;
        if (project?.CompilerArgs != null)
            return true;

        if (project is HierarchyProject hierarchyProject && hierarchyProject.queueReloadOnComplete)
            return true;

        return false;
    }

    /// <summary>
    /// Lock-free add: the method builds a combined delegate from a snapshot and publishes it with
    /// CompareExchange. If another thread changed the field in between, the returned value becomes
    /// the new snapshot and the loop retries, so no concurrent subscription is lost. remove and
    /// ProjectStateChanged follow the same pattern.
    /// </summary>
    public event EventHandler SolutionClosed
    {
        add
        {
            var current = solutionClosed;
            while (true)
            {
                var expected = current;
                var updated = (EventHandler)Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref solutionClosed, updated, expected);
                if (current == expected)
                    break;
            }
        }
        remove
        {
            var current = solutionClosed;
            while (true)
            {
                var expected = current;
                var updated = (EventHandler)Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref solutionClosed, updated, expected);
                if (current == expected)
                    break;
            }
        }
    }
    EventHandler solutionClosed;

    /// <summary>
    /// Detaches every wrapper and discards pending hierarchies, logging them through q63.a if any
    /// were left. It then raises SolutionClosed. The cached solution path is cleared only after the
    /// subscribers have run, so SolutionDirectory still returns the closed solution during the
    /// callback.
    /// </summary>
    void OnSolutionClosed()
    {
        DetachAllProjects();

        lock (pendingProjects)
        {
            if (pendingProjects.Count > 0)
                q63.a(logger, "Found " + pendingProjects.Count + " pending projects while closing solution");
            pendingProjects.Clear();
        }

        solutionClosed?.Invoke(this, EventArgs.Empty);
        _solutionFilePath = null;
    }

    /// <summary>
    /// The table is emptied under the lock. The wrappers are disposed afterwards, outside it, and
    /// then the language service is disabled and listeners are notified. Both OnSolutionClosed and
    /// Dispose use this.
    /// </summary>
    private void DetachAllProjects()
    {
        List<ProjectWrapper> wrappers;
        lock (projects)
        {
            wrappers = projects.Values.ToList();
            projects.Clear();
        }

        foreach (var wrapper in wrappers)
            wrapper.Dispose();

        IsEnabled = false;
        NotifyChanged(null);
    }

    void OnProjectLoaded(IVsHierarchy hierarchy, bool isStartupChange)
    {
        // isStartupChange is ignored. Every load attaches the hierarchy and then notifies
        // listeners, whether or not a wrapper was created.
        AttachProject(hierarchy);
        NotifyChanged(null);
    }

    void OnSolutionOpened()
    {
        // Pending hierarchies are copied and the set is cleared before retrying. A hierarchy whose
        // active configuration is still missing is parked again by CreateCppProjectWrapper and
        // waits for the next solution open.
        List<IVsHierarchy> projs = new List<IVsHierarchy>();
        lock(pendingProjects)
        {
            projs.AddRange(pendingProjects.Keys);
            pendingProjects.Clear();
        }
        if (projs.Count > 0)
            foreach(var p in projs)
                OnProjectLoaded(p, false);

        // Caches the solution file, the second out value of GetSolutionInfo, so that
        // SolutionDirectory can answer without querying.
        solution.GetSolutionInfo(out _, out string localPath, out _);

        //Keep the solution file name since it is no longer available after the solution closes
        _solutionFilePath = localPath;
    }

    void OnProjectClosing(IVsHierarchy hierarchy, bool isStartupChange)
    {
        DetachProject(hierarchy, null);
    }

    /// <summary>
    /// Drops any pending entry, then works out the table key from the hierarchy kind: DTE FullName
    /// for C++ projects and GetMkDocument for compatible hosts. When no path is found, nothing is
    /// removed, but listeners are still notified. Returns the old back-end's f_2 list for
    /// AttachProject to pass on.
    /// </summary>
    private List<string> DetachProject(IVsHierarchy hierarchy, ReattachRequest request, bool keepEnabledState = false)
    {
        lock (pendingProjects)
        {
            if (pendingProjects.Remove(hierarchy))
                q63.a(logger, "A project closed while still pending active configuration determination");
        }

        List<string> changedFiles = null;
        hierarchy.GetGuidProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out var customProjectGuid);

        string path = null;
        if (customProjectGuid == VS_CPP_PROJECT_GUID)
        {
            hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out var automationObject);
            if (automationObject is EnvDTE.Project dteProject)
                path = dteProject.FullName;
            else
                q63.a(logger, "Unsupported project object in OnBeforeCloseProject");
        }
        else if ((hierarchy as IClangCodeSenseCompatibleProjectHost) != null)
        {
            var vsProject = hierarchy as IVsProject;
            if (vsProject != null && ErrorHandler.Failed(vsProject.GetMkDocument(VSConstants.VSITEMID_ROOT, out path)))
                q63.a(logger, "Failed to extract project name from custom project object in OnBeforeCloseProject");
        }

        if (path != null)
        {
            ProjectWrapper proj = null;
            bool stillEnabled;

            lock(projects)
            {
                projects.TryGetValue(path, out proj);
                projects.Remove(path);
                stillEnabled = projects.Count > 0;
            }

            // During a reattach, keepEnabledState is true, so the language service is not switched
            // off between detach and attach when this was the only project.
            if(!keepEnabledState)
                IsEnabled = stillEnabled;

            if (proj != null)
            {
                changedFiles = proj.CompilerArgs?.f_2();
                // When the old back-end's q is false, the request is marked RequiresReload.
                // AttachProject then calls InnerService.i2 after the new wrapper is stored.
                if (proj.CompilerArgs?.q == false && request != null)
                    request.RequiresReload = true;
                proj.Dispose();
            }
        }
        this.NotifyChanged(null);
        return changedFiles;
    }

    /// <summary>
    /// The shutdown order is: signal the polling thread, wait up to one second, and abort it if it
    /// is still running, ignoring any exception. Then unadvise solution events, remove every IDE
    /// subscription and detach all wrappers, which raises ProjectStateChanged one last time.
    /// </summary>
    public void Dispose()
    {
        //Stop last background thread

        stopEvent.Set();
        if (!backgroundThread.Join(1000))
        {
            try
            {
                backgroundThread.Abort();
            }
            catch
            {
            }
        }

        if (updateEventsCookie != 0)
        {
            buildManager.UnadviseUpdateSolutionEvents(updateEventsCookie);
            updateEventsCookie = 0;
        }

        projectItemsEvents.ItemRenamed -= OnItemRenamed;
        languageService.ProjectLoadMonitor.e_2 -= OnProjectLoaded;
        languageService.ProjectLoadMonitor.i_2 -= OnProjectClosing;
        languageService.ProjectLoadMonitor.c_2 -= OnSolutionOpened;
        languageService.ProjectLoadMonitor.b_2 -= OnSolutionClosed;

        //Detach callbacks for individual projects

        DetachAllProjects();
    }

    internal void ReattachHierarchy(IVsHierarchy hierarchy)
    {
        ReattachProject(hierarchy, null);
    }

    /// <summary>
    /// Detaches while keeping the enabled state, attaches again with the old back-end's changed
    /// files and the request, and then raises ProjectStateChanged directly in addition to the
    /// notifications from the detach.
    /// </summary>
    private void ReattachProject(IVsHierarchy hierarchy, ReattachRequest request)
    {
        var changedFiles = DetachProject(hierarchy, request, true);
        AttachProject(hierarchy, changedFiles, request);

        projectStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An unknown path is ignored. The lookup runs under the lock and the reattach runs outside it,
    /// because the reattach takes the lock itself.
    /// </summary>
    public void ReattachByPath(string projectPath)
    {
        ProjectWrapper p;
        lock (projects)
        {
            if (!projects.TryGetValue(projectPath, out p))
                return;
        }
        ReattachHierarchy(p.Hierarchy);
    }

    /// <summary>
    /// Used by HierarchyProject.OnConfigurationChanged when the active configuration name differs
    /// from the one the wrapper was built with.
    /// </summary>
    void ReattachWrapper(ProjectWrapper wrapper)
    {
        ReattachHierarchy(wrapper.Hierarchy);
    }

    public event EventHandler ProjectStateChanged
    {
        add
        {
            var current = projectStateChanged;
            while (true)
            {
                var expected = current;
                var updated = (EventHandler)Delegate.Combine(expected, value);
                current = Interlocked.CompareExchange(ref projectStateChanged, updated, expected);
                if (current == expected)
                    break;
            }
        }

        remove
        {
            var current = projectStateChanged;
            while (true)
            {
                var expected = current;
                var updated = (EventHandler)Delegate.Remove(expected, value);
                current = Interlocked.CompareExchange(ref projectStateChanged, updated, expected);
                if (current == expected)
                    break;
            }
        }
    }
    EventHandler projectStateChanged;

    /// <summary>
    /// Wrappers with a null profile are skipped, so a project still waiting for background
    /// initialization never counts as a KernelRelease project.
    /// </summary>
    public bool HasKernelReleaseProjects
    {
        get
        {
            lock (projects)
            {
                foreach (var p in projects)
                    if(p.Value.Profile?.Type == CodeSenseProfile.SpecialProjectType.KernelRelease)
                        return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Returns _solutionFilePath. When the field is null it is filled lazily from the second out
    /// value of GetSolutionInfo. A failing call is swallowed and leaves null, and the query is
    /// retried on the next read.
    /// </summary>
    public string SolutionDirectory
    {
        get
        {
            if (_solutionFilePath == null)
            {
                if (this.solution != null)
                {
                    try
                    {
                        this.solution.GetSolutionInfo(out _, out _solutionFilePath, out _);
                    }
                    catch
                    {
                    }
                }
            }
            return _solutionFilePath;
        }

        private set
        {
            _solutionFilePath = value;
        }
    }

    /// <summary>
    /// Raises ProjectStateChanged synchronously on the caller's thread, which may be the polling
    /// thread. Only a non-empty entry list leads to the posted callback. Inside it, each wrapper
    /// not yet flagged needsInitialization is flagged and reattached with the request captured in
    /// its entry. Repeated postings of the same wrapper therefore cause a single reattach.
    /// </summary>
    void NotifyChanged(List<PendingEntry> entries = null)
    {
        var closure = new { Entries = entries, Owner = this };
        projectStateChanged?.Invoke(this, EventArgs.Empty);

        if (closure.Entries != null && closure.Entries.Count > 0)
            PopupServices.c4.c(() =>
            {
                foreach (var entry in closure.Entries)
                    if (!entry.Project.needsInitialization)
                    {
                        entry.Project.needsInitialization = true;
                        closure.Owner.ReattachProject(entry.Project.Hierarchy, entry.Request);
                    }
            }); //Post this to the message queue, as we may be holding a global lock

    }

    /// <summary>
    /// Returns a copy made under the lock, so callers can enumerate it while the table changes.
    /// </summary>
    public string[] GetProjectPaths()
    {
        lock (projects)
            return projects.Keys.ToArray(); //Thread safe copy
    }

    /// <summary>
    /// The array is a copy, but its elements are the live wrappers that the tracker may dispose at
    /// any time.
    /// </summary>
    public ITrackedProject[] GetProjectWrappers()
    {
        ITrackedProject[] wrappers;
        lock (projects)
            wrappers = projects.Values.ToArray();
        return wrappers;
    }

    private string _solutionFilePath;

    /// <summary>
    /// The only place a Reason is read is AttachProject, which uses it to label the "Wrapping" log
    /// line.
    /// </summary>
    enum ReattachReason
    {
        TooManyFilesChanged,
        StartedSupportingProject,
        StoppedSupportingProject,
        ConfigurationChanged,
        DefaultCFlagsUpdated,
        ProjectSettingsUpdated,
        ExternalSourcesUpdated,
    }
    /// <summary>
    /// Carries the profile and source set that the next attach should reuse instead of querying the
    /// project again. RequiresReload is a mutable field, so DetachProject can still set it after
    /// the request was created.
    /// </summary>
    class ReattachRequest
    {
        public readonly ReattachReason Reason;

        public ReattachRequest(ReattachReason reason, CodeSenseProfile newProfile = null, uv4 sourceFiles = null)
        {
            Reason = reason;
            Profile = newProfile;
            SourceFiles = sourceFiles;
        }

        public uv4 SourceFiles;
        public bool RequiresReload;
        public CodeSenseProfile Profile;
    }

    public interface ITrackedProject
    {
        x CompilerArgs { get; }
        bool ContainsFile(string path);
        void CollectSourceFiles(HashSet<DocumentPath> files);
    }

    /// <summary>
    /// Passed to backEndFactory.a as the project's environment. It holds the project path, the code
    /// database directory and, for shared projects only, the advanced project object; for C++
    /// projects that object is null. Frontend returns the same instance.
    /// </summary>
    class ProjectFrontend : vv1, ICppProjectFrontend, o05
    {
        private readonly ProjectTracker owner;
        private readonly DocumentPath documentPath;
        private readonly string codeDbDirectory;
        private readonly IClangCodeSenseCompatibleProject project;

        public ProjectFrontend(ProjectTracker owner, string projectPath, string codeDbDirectory, IClangCodeSenseCompatibleProject project)
        {
            this.owner = owner;
            this.documentPath = new DocumentPath(projectPath);
            this.codeDbDirectory = codeDbDirectory;
            this.project = project;
        }

        public DocumentPath DocumentPath
        {
            get { return documentPath; }
        }

        public string CodeDbDirectory
        {
            get { return codeDbDirectory; }
        }

        public IClangCodeSenseCompatibleProject AdvancedProject
        {
            get { return this.project; }
        }

        public o05 Frontend => this;

        /// <summary>
        /// Looks up the back-end project by this project's full path. It throws if no project is
        /// found or if no editor is returned, for instance when createIfMissing is false.
        /// </summary>
        public IEditableCodeSenseProjectSettings GetEditableProjectSettings(bool createIfMissing)
        {
            var backEndProject = PopupServices.p2.i1().c2_2(DocumentPath.FullPath);
            if (backEndProject == null)
                throw new Exception("Could not find " + DocumentPath);
            var editor = backEndProject.e_2(createIfMissing);
            if (editor == null)
                throw new Exception("Failed to start editing " + DocumentPath);
            return new EditableSettings(editor);
        }
        /// <summary>
        /// Scans the solution's projects for one whose FullName equals this path exactly, with
        /// case-sensitive ==. Returns null when there is no match or when resolving the references
        /// throws.
        /// </summary>
        public string[] GetReferencedProjectPaths()
        {
            foreach(EnvDTE.Project dteProject in owner.languageService.DTE.Solution.Projects)
            {
                if(dteProject.FullName==DocumentPath.FullPath)
                {
                    try
                    {
                        return this.owner.projectFactory.ResolveProject(owner.languageService.DTE.Solution, dteProject).ReferencedProjectFullPaths;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Wraps the settings editor. Disposing this object disposes the editor.
        /// </summary>
        class EditableSettings : IEditableCodeSenseProjectSettings
        {
            private z93 editor;

            public EditableSettings(z93 editor)
            {
                this.editor = editor;
            }

            /// <summary>
            /// Appends the flags to CFLAGS and CXXFLAGS separately unless the whole string already
            /// occurs in them. For example, CFLAGS "-O2" plus "-DX" becomes "-O2 -DX", and a second
            /// call leaves it unchanged. Because the check is a substring test, "-DX" also counts
            /// as present inside "-DXY".
            /// </summary>
            public void AddCodingAssistanceOnlyFlags(string flags)
            {
                var settings = this.editor.b_2().CodeSense;
                if (string.IsNullOrEmpty(settings.CFLAGS))
                    settings.CFLAGS = flags;
                else if (!settings.CFLAGS.Contains(flags))
                    settings.CFLAGS += " " + flags;

                if (string.IsNullOrEmpty(settings.CXXFLAGS))
                    settings.CXXFLAGS = flags;
                else if (!settings.CXXFLAGS.Contains(flags))
                    settings.CXXFLAGS += " " + flags;

                this.editor.b_2().CodeSense = settings;
            }

            public void Dispose()
            {
                editor.Dispose();
            }

            public void EditCodeAnalyzerSettings(EditCodeAnalyzerSettingsHandler handler)
            {
                // The settings are passed by ref, so the handler edits the stored value in place
                // rather than a returned copy.
                handler(ref this.editor.b_2().CodeSense.CodeAnalyzerSettings);
            }

            public void EditHeaderDiscoverySettings(Action<HeaderDiscoverySettings> handler)
            {
                // The discovery settings are created on first use, so the handler never receives
                // null.
                if (this.editor.b_2().CodeSense.ExtraSettings.DiscoverySettings == null)
                    this.editor.b_2().CodeSense.ExtraSettings.DiscoverySettings = new HeaderDiscoverySettings();

                //Always invoke the callback so that we do not have to restart the project after enabling
                handler(this.editor.b_2().CodeSense.ExtraSettings.DiscoverySettings);
            }
        }


    }

    /// <summary>
    /// Base wrapper for both project kinds. The back-end in compilerArgs is fixed for the wrapper's
    /// lifetime. A change that needs a new back-end sets ReattachRequest, and the tracker replaces
    /// the whole wrapper. Every access to sourceFiles locks the set itself.
    /// </summary>
    private abstract class ProjectWrapper : ITrackedProject, IDisposable
    {
        public readonly IVsHierarchy Hierarchy;
        private CodeSenseProfile profile;
        public readonly string ProjectPath;
        private readonly x compilerArgs;
        protected readonly ProjectTracker owner;
        private ReattachRequest reattachRequest;
        /// <summary>
        /// Set by NotifyChanged's posted callback just before the wrapper is reattached, so later
        /// queued entries for the same wrapper skip it.
        /// </summary>
        public bool needsInitialization;
        /// <summary>
        /// Set to 1 by RequestConfigRefresh from any thread and consumed with Interlocked.Exchange,
        /// so several requests made before the next poll trigger one recheck.
        /// </summary>
        private int refreshRequested;

        public abstract void OnFileRenamed(string oldPath, string newPath);

        public abstract void OnConfigurationChanged();

        public abstract void RunBackgroundWork();

        /// <summary>
        /// This initializer is replaced by the constructor's sourceFiles argument.
        /// </summary>
        protected readonly uv4 sourceFiles = new LocalSourceFileCollection();

        /// <summary>
        /// True for any tracked file, whether or not it is included in the build.
        /// </summary>
        public bool ContainsFile(string path)
        {
            bool contained;
            lock (sourceFiles)
                contained = sourceFiles.ContainsFile(new DocumentPath(path), out _);
            return contained;
        }

        public ProjectWrapper(ProjectTracker owner, uv4 sourceFiles, CodeSenseProfile profile, x compilerArgs, IVsHierarchy hierarchy, string projectPath)
        {
            this.owner = owner;
            this.sourceFiles = sourceFiles;
            this.Hierarchy = hierarchy;
            this.Profile = profile;
            this.compilerArgs = compilerArgs;
            ProjectPath = projectPath;
        }

        internal abstract object GetIdeInfo();

        /// <summary>
        /// True when a refresh was requested, or when a dependency listed in the profile exists and
        /// was written after Profile.Timestamp. For example, dependency ..\common.props of
        /// C:\p\a.vcxproj is checked at C:\p\..\common.props. Missing files and IO errors are
        /// skipped rather than forcing a recheck.
        /// </summary>
        protected bool ShouldRecheckConfiguration()
        {
            if (Interlocked.Exchange(ref this.refreshRequested, 0) != 0)
            {
                owner.logger.c_2("Rechecking configuration for " + ProjectPath + " due to a refresh request", LogLevel.Normal);
                return true;
            }

            if (Profile == null || Profile.DependenciesRelativeToProject == null)
                return false;

            foreach (var dependency in Profile.DependenciesRelativeToProject)
            {
                try
                {
                    var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                        ProjectPath), dependency);
                    if (File.Exists(path) && File.GetLastWriteTime(path) > Profile.Timestamp)
                    {
                        owner.logger.c_2("Rechecking configuration for " + ProjectPath + " due to changed " + path, LogLevel.Normal);
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// With no current profile or back-end, a new profile starts support and requests a reload,
        /// and a null profile does nothing. With an existing back-end, a null profile stops support
        /// and a different configuration requests a reattach. On the same configuration, changes to
        /// the default flags, the settings or the external source sets each request a reattach, and
        /// a later check overwrites an earlier request's reason. Profile is replaced only in the
        /// same-configuration branch.
        /// </summary>
        protected void UpdateProfile(CodeSenseProfile newProfile, uv4 newSources = null)
        {
            if (Profile == null || CompilerArgs == null)
            {
                if (newProfile == null)
                    return;
                owner.logger.c_2(ProjectPath + " will now use the CppEngine", LogLevel.Normal);
                this.reattachRequest = new ReattachRequest(ReattachReason.StartedSupportingProject, newProfile, newSources) { RequiresReload = true };
            }
            else
            {
                if (newProfile == null)
                {
                    owner.logger.c_2(ProjectPath + " will no longer use the CppEngine", LogLevel.Normal);
                    this.reattachRequest = new ReattachRequest(ReattachReason.StoppedSupportingProject, null, null);
                }
                else
                {
                    if (newProfile.ConfigurationAndPlatform != this.Profile.ConfigurationAndPlatform)
                    {
                        this.reattachRequest = new ReattachRequest(ReattachReason.ConfigurationChanged, newProfile, newSources);
                    }
                    else
                    {
                        if (!object.Equals(newProfile.DefaultCFLAGS, this.Profile.DefaultCFLAGS) || !object.Equals(newProfile.DefaultCXXFLAGS, this.Profile.DefaultCXXFLAGS))
                        {
                            // The new default flags are pushed to the current back-end through k
                            // immediately, even though a reattach is also requested.
                            this.CompilerArgs.k(newProfile.DefaultCFLAGS, newProfile.DefaultCXXFLAGS);
                            this.reattachRequest = new ReattachRequest(ReattachReason.DefaultCFlagsUpdated, newProfile, newSources);
                        }

                        if (this.CompilerArgs.j_2(newProfile.Settings))
                            this.reattachRequest = new ReattachRequest(ReattachReason.ProjectSettingsUpdated, newProfile, newSources);

                        if (!gk.z(newProfile.ExternalSourceSetFiles, this.Profile.ExternalSourceSetFiles, null))
                            this.reattachRequest = new ReattachRequest(ReattachReason.ExternalSourcesUpdated, newProfile, newSources);

                        var pendingUpdates = CodeSenseProfileComparer.ComputePendingFileUpdates(Path.GetDirectoryName(ProjectPath), this.Profile, newProfile);

                        // Per-file updates are posted to the back-end only when no reattach is
                        // pending, including a request left from an earlier call. A reattach
                        // starts from the full new profile anyway.
                        if (pendingUpdates.Count > 0 && reattachRequest == null)
                            PopupServices.c4.c(() => { CompilerArgs.h_2(pendingUpdates); });   //Queue this to message pump

                        this.Profile = newProfile;

                    }
                }
            }
        }

        public CodeSenseProfile Profile
        {
            get { return profile; }
            protected set { profile = value; }
        }

        /// <summary>
        /// Enumerates the shared source set from any thread; callers such as CreateSnapshot do this
        /// while holding only the tracker's lock.
        /// </summary>
        public IEnumerable<wh2> SourceFiles
        {
            get { return sourceFiles.EnumerateAllSourceFilesFromAnyThread(); }
        }

        public x CompilerArgs => compilerArgs;

        public ReattachRequest ReattachRequest
        {
            get { return reattachRequest; }
            protected set { reattachRequest = value; }
        }

        /// <summary>
        /// Disposes only the back-end. Subclasses add their own unsubscription before or after
        /// calling this.
        /// </summary>
        public virtual void Dispose()
        {
            owner.logger.c_2("Removing project wrapper for " + ProjectPath, LogLevel.Normal);
            CompilerArgs?.Dispose();
        }

        public void RequestConfigRefresh()
        {
            refreshRequested = 1;
        }

        public virtual void CollectSourceFiles(HashSet<DocumentPath> files)
        {
            foreach (var s in this.sourceFiles.EnumerateAllSourceFilesFromAnyThread())
                files.Add(s.b);
        }
    }

    /// <summary>
    /// Captures the wrapper's ReattachRequest at construction time. A request set after this point
    /// is picked up by a later poll.
    /// </summary>
    struct PendingEntry
    {
        public ProjectWrapper Project;
        public ReattachRequest Request;
        public PendingEntry(ProjectWrapper project)
        {
            Project = project;
            Request = project.ReattachRequest;
        }
    }

    /// <summary>
    /// Tracks a C++ project through its hierarchy events for as long as the wrapper lives. File
    /// adds, deletes, renames and exclusion changes update the source set and the back-end in
    /// place. A change of active configuration reattaches the project, and background work re-runs
    /// profile detection.
    /// </summary>
    private class HierarchyProject : ProjectWrapper, IVsHierarchyEvents
    {
        readonly string configName;
        uint eventCookie = 0;
        readonly IVsHierarchy hierarchy;
        ProjectHelper projectHelper;
        bool pendingBackgroundInit;
        public bool queueReloadOnComplete;

        public HierarchyProject(ProjectTracker owner, IVsHierarchy hierarchy, ProjectHelper projectHelper, IVCConfiguration configuration, x compilerArgs, uv4 sourceFiles, CodeSenseProfile profile, bool initializeInBackground)
          : base(owner, sourceFiles, profile, compilerArgs, hierarchy, projectHelper.FullPath)
        {
            configName = configuration.NameIncludingPlatform;
            this.projectHelper = projectHelper;
            // Both flags come from initializeInBackground. pendingBackgroundInit is cleared by the
            // first RunBackgroundWork. queueReloadOnComplete stays set, and TryFindProject treats
            // it as a found project.
            this.pendingBackgroundInit = this.queueReloadOnComplete = initializeInBackground;
            hierarchy.AdviseHierarchyEvents(this, out this.eventCookie);
            this.hierarchy = hierarchy;

            // The property-change handler only requests a refresh, so the detection itself runs on
            // the next polling pass.
            if (this.Profile?.AttachToMSBuildProperties == true && configuration != null)
                configuration.TryRegisterPropertyChangeHandler(OnProjectPropertiesChanged);
        }
        public override void Dispose()
        {
            // Before the back-end is disposed, each of its models whose environment is a jl2 gets
            // o_2 set to z74.a.
            foreach (var model in (CompilerArgs?.p).EnsureNotNull())
            {
                var environment = model.b_2()?.k() as jl2;
                if (environment != null)
                    environment.o_2 = z74.a;
            }

            base.Dispose();

            // Unadvised only once, because the cookie is reset to zero.
            if (eventCookie != 0)
            {
                hierarchy.UnadviseHierarchyEvents(eventCookie);
                eventCookie = 0;
            }
        }

        /// <summary>
        /// Each side is decided by its own extension. For example, a.cpp to a.txt only removes,
        /// a.txt to a.cpp only adds, and a.cpp to b.cpp does both, assuming .cpp is a source
        /// extension.
        /// </summary>
        public override void OnFileRenamed(string oldPath, string newPath)
        {
            var removed = owner.languageService.IsSourceFileExtension(Path.GetExtension(oldPath));
            var added = owner.languageService.IsSourceFileExtension(Path.GetExtension(newPath));
            if (removed)
                RemoveSourceFile(oldPath);
            if (added)
                AddSourceFile(newPath);
        }

        /// <summary>
        /// A path already in the set is logged through q63.a and ignored. A new file is added as
        /// included, whatever its build-exclusion state. The back-end call and the notification run
        /// outside the set's lock.
        /// </summary>
        void AddSourceFile(string path)
        {
            lock (sourceFiles)
            {
                if (sourceFiles.ContainsFile(new DocumentPath(path), out _) == true)
                {
                    q63.a(owner.logger, path + " already belongs to " + ProjectPath);
                    return;
                }

                owner.logger.c_2(path + " added to " + ProjectPath, LogLevel.Normal);
                sourceFiles.AddFile(new DocumentPath(path), true);
            }
            CompilerArgs?.a_2(path, true);
            owner.NotifyChanged(null);
            return;
        }

        /// <summary>
        /// A path not in the set is logged through q63.a and nothing else happens. Otherwise the
        /// back-end and listeners are told after the lock is released.
        /// </summary>
        void RemoveSourceFile(string path)
        {
            lock (sourceFiles)
            {
                if (!sourceFiles.RemoveFile(new DocumentPath(path)))
                {
                    q63.a(owner.logger, "removed " + path + " does not belong to " + ProjectPath);
                    return;
                }

                owner.logger.c_2(path + " removed from to " + ProjectPath, LogLevel.Normal);
            }
            CompilerArgs?.m(path);
            owner.NotifyChanged(null);
        }

        #region IVsHierarchyEvents Members

        public int OnInvalidateIcon(IntPtr hicon)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Any item invalidation is treated as a possible configuration change and rechecked.
        /// </summary>
        public int OnInvalidateItems(uint itemidParent)
        {
            OnConfigurationChanged();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reattaches only when the active configuration resolves to a non-empty canonical name
        /// that differs from configName. A failed lookup or an unchanged name does nothing. Called
        /// from OnInvalidateItems and, when isLegacyVs is set, from OnActiveProjectCfgChange.
        /// </summary>
        public override void OnConfigurationChanged()
        {
            var activeCfgs = new IVsProjectCfg[1];
            string newConfig;
            if (ErrorHandler.Succeeded(owner.buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, activeCfgs)) && activeCfgs[0] != null && ErrorHandler.Succeeded(activeCfgs[0].get_CanonicalName(out newConfig)) && !string.IsNullOrEmpty(newConfig) && newConfig != configName)
            {
                owner.logger.c_2(ProjectPath + " configuration changed from " + configName + " to " + newConfig, LogLevel.Normal);
                owner.ReattachWrapper(this);
            }
        }


        /// <summary>
        /// Returns null unless the item's type GUID is the physical-file type and its canonical
        /// name can be read. A COMException leaves hr at 0 and the GUID empty, so the type check
        /// rejects the item.
        /// </summary>
        private string GetFilePath(uint itemId)
        {
            Guid guidProperty = Guid.Empty;
            int hr = 0;
            try
            {
                hr = this.hierarchy.GetGuidProperty(itemId, (int)__VSHPROPID.VSHPROPID_TypeGuid, out guidProperty);
            }
            catch (COMException)
            {
            }
            if (ErrorHandler.Failed(hr) || VSConstants.GUID_ItemType_PhysicalFile != guidProperty)
            {
                return null;
            }
            hr = this.hierarchy.GetCanonicalName(itemId, out string result);
            if (!ErrorHandler.Failed(hr))
            {
                return result;
            }
            return null;
        }
        public int OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
        {
            var fn = GetFilePath(itemidAdded);
            if (fn == null || !owner.languageService.IsSourceFileExtension(System.IO.Path.GetExtension(fn)))
                return VSConstants.S_OK;

            AddSourceFile(fn);
            return VSConstants.S_OK;
        }

        public int OnItemDeleted(uint itemid)
        {
            var fn = GetFilePath(itemid);
            if (fn == null || !owner.languageService.IsSourceFileExtension(System.IO.Path.GetExtension(fn)))
                return VSConstants.S_OK;

            RemoveSourceFile(fn);
            return VSConstants.S_OK;
        }

        static string DescribeInclusion(bool included)
        {
            if (!included)
                return "excluded from build";
            else
                return "included in build";
        }

        public int OnItemsAppended(uint itemidParent)
        {
            return VSConstants.S_OK;
        }

        public int OnPropertyChanged(uint itemid, int propid, uint flags)
        {
            // Only the overlay icon's property is handled: the file's build-exclusion state is read
            // again from the project.
            if (propid == (int)__VSHPROPID.VSHPROPID_OverlayIconIndex)
            {
                var fn = GetFilePath(itemid);
                if (fn != null && owner.languageService.IsSourceFileExtension(System.IO.Path.GetExtension(fn)))
                {
                    // A file the project cannot find counts as included. Only a file that is found
                    // and excluded in configName yields false.
                    var include = !(projectHelper.ResolveProject().TryGetFileByName(fn)?.IsExcludedFromBuild(configName) ?? false);
                    lock (sourceFiles)
                    {
                        // A file missing from the set is logged through q63.a but still added
                        // below. Only a tracked file whose flag already matches returns early
                        // without any update.
                        if (!sourceFiles.ContainsFile(new DocumentPath(fn), out bool wasIncluded))
                            q63.a(owner.logger, "OnPropertyChanged(): " + fn + " does not belong to " + ProjectPath);
                        else if (wasIncluded == include)
                            return VSConstants.S_OK;

                        sourceFiles.AddFile(new DocumentPath(fn), include);
                        CompilerArgs?.l(fn, include);
                    }
                    owner.logger.c_2(fn + " is now " + DescribeInclusion(include) + " in " + ProjectPath, LogLevel.Normal);
                    owner.NotifyChanged(null);
                }
            }
            return VSConstants.S_OK;
        }

        #endregion

        /// <summary>
        /// The first call after a background-initialized construction runs detection
        /// unconditionally. Later calls run it only when ShouldRecheckConfiguration agrees. The
        /// first path leaves a pending refresh flag set for the next pass. For the initial wrapper
        /// with no profile, a non-null result becomes a StartedSupportingProject request, which the
        /// polling loop turns into a reattach.
        /// </summary>
        public override void RunBackgroundWork()
        {
            if (pendingBackgroundInit)
            {
                owner.logger.c_2("Starting background initialization for " + ProjectPath + "...", LogLevel.Normal);
                pendingBackgroundInit = false;
            }
            else if (!ShouldRecheckConfiguration())
                return;

            // Detection always uses configName, the configuration captured at construction, not
            // whatever is active now.
            var clangConfig = owner.profileProvider.f(Project, configName, owner.languageService);
            var profile = owner.profileProvider.h(clangConfig, owner.languageService);
            UpdateProfile(profile);
            if (queueReloadOnComplete)
                owner.logger.c_2("Background initialization for " + ProjectPath + "completed. Queueing project reload.", LogLevel.Normal);
        }

        public EnvDTE.Project Project
        {
            // Resolved through projectHelper on every access.
            get { return projectHelper.GetProject(); }
        }

        void OnProjectPropertiesChanged(object sender, EventArgs e)
        {
            RequestConfigRefresh();
        }

        internal override object GetIdeInfo()
        {
            return null;
        }
    }
    /// <summary>
    /// Wraps a project object supplied by a compatible host. It learns of changes from the
    /// project's CodingAssistanceConfigurationChanged event instead of hierarchy events. Renames
    /// and configuration changes are left to the project, and the wrapper owns and disposes the
    /// project.
    /// </summary>
    private class SharedProject : ProjectWrapper
    {
        public readonly IClangCodeSenseCompatibleProject project;

        public SharedProject(ProjectTracker owner, IVsHierarchy hierarchy, IClangCodeSenseCompatibleProject project, string projectPath, x compilerArgs, uv4 sourceFiles, CodeSenseProfile profile)
          : base(owner, sourceFiles, profile, compilerArgs, hierarchy, projectPath)
        {
            this.project = project;
            project.CodingAssistanceConfigurationChanged += OnCodingAssistanceConfigurationChanged;
        }

        public override void CollectSourceFiles(HashSet<DocumentPath> files)
        {
            // Asks the project for its current files, passing true, instead of using the wrapper's
            // tracked set.
            foreach (var s in this.project.GetAllSourceFiles(true)?.EnumerateAllSourceFilesFromAnyThread().EnsureNotNull())
                files.Add(s.b);
        }

        internal override object GetIdeInfo()
        {
            return project.TryCollectIDELevelInfo();
        }

        /// <summary>
        /// Ignored when the event carries no profile. With a full file list, the tracked set is
        /// compared with the new set without regard to case. More than ten changes reattach the
        /// project with the new profile and files; for example, 4 removed plus 7 added is 11. Fewer
        /// changes are applied one by one. UpdateProfile runs only when no reattach is pending.
        /// </summary>
        void OnCodingAssistanceConfigurationChanged(object sender, ConfigurationInvalidatedProjectArgs args)
        {
            var closure = new { Owner = this, Args = args };
            if (closure.Args.Profile != null)
            {
                if (closure.Args.AllFiles != null)
                {
                    string[] filesBeingRemoved;
                    string[] filesBeingAdded;
                    lock (sourceFiles)
                    {
                        var currentFiles = this.sourceFiles.EnumerateAllSourceFilesFromAnyThread().Select(f => f.b.FullPath).ToArray();
                        var newFiles = closure.Args.AllFiles.EnumerateAllSourceFilesFromAnyThread().Select(f => f.b.FullPath).ToArray();

                        filesBeingAdded = newFiles.Except(currentFiles, StringComparer.OrdinalIgnoreCase).ToArray();
                        filesBeingRemoved = currentFiles.Except(newFiles, StringComparer.OrdinalIgnoreCase).ToArray();
                    }

                    // RequiresReload is set when ActionForPreviouslyOpenedFiles is anything other
                    // than its zero value.
                    if (filesBeingRemoved.Length + filesBeingAdded.Length > 10)
                        this.ReattachRequest = new ReattachRequest(ReattachReason.TooManyFilesChanged, closure.Args.Profile, closure.Args.AllFiles) { RequiresReload = closure.Args.ActionForPreviouslyOpenedFiles != 0 };
                    else
                    {
                        // Each file takes the lock separately, so the back-end calls for removing
                        // and adding files run outside it.
                        foreach (var s in filesBeingRemoved)
                        {
                            lock (sourceFiles)
                                this.sourceFiles.RemoveFile(new DocumentPath(s));
                            CompilerArgs?.m(s);
                        }

                        foreach (var s in filesBeingAdded)
                        {
                            lock (sourceFiles)
                            {
                                // The new file keeps the included flag from the event's set, while
                                // the back-end's a_2 is always called with true.
                                closure.Args.AllFiles.ContainsFile(new DocumentPath(s), out bool included);
                                this.sourceFiles.AddFile(new DocumentPath(s), included);
                            }

                            this.CompilerArgs?.a_2(s, true);
                        }

                        bool rescan = false;

                        // A rescan happens when the action is Rescan, or when it is
                        // RescanIfMacroListsChanged and the file list actually changed. The rescan
                        // and any reparse are queued through PopupServices.z3.
                        if (closure.Args.ActionForPreviouslyOpenedFiles == qn3.Rescan || ((filesBeingRemoved.Length + filesBeingAdded.Length) > 0 && closure.Args.ActionForPreviouslyOpenedFiles == qn3.RescanIfMacroListsChanged))
                            rescan = true;

                        if (rescan || closure.Args.ReparseOpenFiles)
                        {
                            PopupServices.z3(() =>
                            {
                                if (rescan)
                                    closure.Owner.owner.languageService.InnerService.i2();

                                if (closure.Args.ReparseOpenFiles)
                                    closure.Owner.CompilerArgs?.i_2();
                            });
                        }
                    }
                }

                if (this.ReattachRequest == null)
                    UpdateProfile(closure.Args.Profile);
            }
        }

        public override void OnConfigurationChanged()
        {

        }

        public override void Dispose()
        {
            project.CodingAssistanceConfigurationChanged -= OnCodingAssistanceConfigurationChanged;
            project.Dispose();
            base.Dispose();
        }

        public override void OnFileRenamed(string oldPath, string newPath)
        {

        }

        /// <summary>
        /// Skipped while a reattach is pending, so a wrapper waiting to be replaced does not poll
        /// its project. Calling ShouldRecheckConfiguration here consumes any refresh request.
        /// </summary>
        public override void RunBackgroundWork()
        {
            if (this.ReattachRequest == null)
                this.project.CheckForChanges(this.ShouldRecheckConfiguration());
        }
    }

    /// <summary>
    /// False for an unknown path. Otherwise profileProvider.i decides, and the profile it receives
    /// may be null.
    /// </summary>
    public bool IsProjectEnabled(string projectPath)
    {
        ProjectWrapper p;
        lock (projects)
        {
            if (!projects.TryGetValue(projectPath, out p))
                return false;
        }
        return profileProvider.i(p.Profile);
    }

    public IProjectSettingsAccessor GetSettingsAccessor(string projectPath)
    {
        ProjectWrapper p;
        lock (projects)
        {
            if (!projects.TryGetValue(projectPath, out p) || p == null)
                return null;
        }
        // Looked up under the lock and resolved outside it, with the wrapper's IDE info, which is
        // null for HierarchyProject.
        return profileProvider.c(p.Profile, p.GetIdeInfo());
    }

    public void SetDebugSessionProject(string projectPath)
    {
        // Written without the lock. Passing null removes the fallback used by FindProjectForFile.
        this.debugSessionProjectPath = projectPath;
    }

    /// <summary>
    /// The project is looked up by args.c(); an unknown path does nothing. When profileProvider.d
    /// reports updated settings, the project is reattached, a message is shown, and
    /// OperationCanceledException is thrown so that the triggering operation stops and can be
    /// retried.
    /// </summary>
    public void OnSettingsRequested(object sender, kl4 args)
    {
        ProjectWrapper p;
        lock (projects)
        {
            if (!projects.TryGetValue(args.c(), out p) || p == null)
                return;
        }

        var settingsUpdated = false;
        profileProvider.d(p.Hierarchy, p.Profile, this, (args.a & CodeNavigationFlags.DontIncludeCustomMessagesInCodeNavigation) != 0, ref settingsUpdated);
        if (settingsUpdated)
        {
            ReattachHierarchy(p.Hierarchy);
            System.Windows.Forms.MessageBox.Show("Project settings updated. Please retry the search again.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Information);
            throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// A SharedProject counts as supported even without a back-end. A HierarchyProject counts only
    /// with one.
    /// </summary>
    static bool IsSupported(ProjectWrapper wrapper)
    {
        if (wrapper.CompilerArgs != null)
            return true;
        else if (wrapper is SharedProject)
            return true;
        return false;
    }

    public bool AllProjectsSupported()
    {
        lock (projects)
        {
            // False when no projects are tracked, even though no project is unsupported.
            return projects.Count > 0 && projects.Values.FirstOrDefault(p => !IsSupported(p)) == null;
        }
    }

    public IClangCodeSenseCompatibleProject[] GetSharedProjects()
    {
        lock (projects)
        {
            return this.projects.Values.OfType<SharedProject>().Select(p => p.project).ToArray();
        }
    }

    /// <summary>
    /// Queues every wrapper for reattach with whatever request it carries, which may be null.
    /// Wrappers already flagged needsInitialization are skipped by NotifyChanged.
    /// </summary>
    internal void RefreshAllProjects()
    {
        List<PendingEntry> entries;
        lock (projects)
        {
            entries = projects.Values.Select(p => new PendingEntry(p)).ToList();
        }
        NotifyChanged(entries);
    }

    /// <summary>
    /// Returns null for an unknown path or for a wrapper without a profile. Each tracked file gets
    /// the argument override of the matching per-file configuration. A path that PathUtil.n5
    /// accepts is kept as it is; any other path is resolved against the project directory, so
    /// src\a.cpp under C:\p becomes C:\p\src\a.cpp. Keys ignore case, and a later duplicate entry
    /// wins.
    /// </summary>
    internal ProjectSnapshot CreateSnapshot(string projectPath, ObservableEngineStatus status)
    {
        lock (projects)
        {
            ProjectWrapper p;
            if (!projects.TryGetValue(projectPath, out p))
                return null;

            var snapshot = new ProjectSnapshot(status, languageService);
            var profile = p.Profile;
            if (profile == null)
                return null;

            var projDir = System.IO.Path.GetDirectoryName(p.ProjectPath);

            var overrides = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
            if (profile.PerFileConfigurations != null)
            {
                foreach (var f in profile.PerFileConfigurations)
                {
                    string path;
                    if (PathUtil.n5(f.FilePathRelativeToProject))
                        path = f.FilePathRelativeToProject;
                    else
                        path = System.IO.Path.GetFullPath(System.IO.Path.Combine(projDir, f.FilePathRelativeToProject));

                    overrides[path] = f.CompilerArgumentsOverride?.h();
                }
            }

            foreach (var file in p.SourceFiles)
            {
                var entry = new ProjectSnapshot.FileSnapshot
                {
                    FullPath = file.b.FullPath,
                    IncludedInBuild = file.a,
                    ArgsOverride = null
                };

                entry.ArgsOverride = overrides.GetOrDefault(entry.FullPath);
                snapshot.AllFiles.Add(entry);
            }

            snapshot.CFLAGS = profile.DefaultCFLAGS?.Flags;
            snapshot.CXXFLAGS = profile.DefaultCXXFLAGS?.Flags;
            snapshot.ConfigurationAndPlatform = profile.ConfigurationAndPlatform;
            snapshot.FullPath = p.ProjectPath;
            return snapshot;
        }
    }

    /// <summary>
    /// A null path marks every wrapper. The recheck itself happens in each wrapper's next
    /// RunBackgroundWork pass, and an unknown path is ignored.
    /// </summary>
    internal void RequestRefresh(string projectPath)
    {
        lock (projects)
        {
            if (projectPath == null)
            {
                //Called when user manually clears the database
                foreach (var entry in projects)
                    entry.Value.RequestConfigRefresh();
            }
            else
            {
                if (projects.TryGetValue(projectPath, out ProjectWrapper p))
                    p.RequestConfigRefresh();
            }
        }
    }

    internal x GetCompilerArgsByPath(string projectPath, bool remember = true)
    {
        return this.GetProjectByPath(projectPath, remember)?.CompilerArgs;
    }

    internal ITrackedProject GetProjectByPath(string projectPath, bool remember = true)
    {
        lock (projects)
        {
            if (projects.TryGetValue(projectPath, out var p))
            {
                if (remember)
                    this.lastUsedProjectPath = projectPath;
                return p;
            }
            else
                return null;
        }
    }

    /// <summary>
    /// With exactly one project, that project's back-end is returned. Otherwise the last used path
    /// decides, and a path no longer in the table yields null. The nested call takes the same lock
    /// again, which Monitor allows on the same thread.
    /// </summary>
    internal x GetActiveCompilerArgs()
    {
        lock (projects)
        {
            if (projects.Count == 1)
            {
                foreach (var e in projects)
                    return e.Value.CompilerArgs;
            }
            if (this.lastUsedProjectPath != null)
                return this.GetCompilerArgsByPath(this.lastUsedProjectPath, true);

            else
                return null;
        }
    }
    #region IVsUpdateSolutionEvents Members
    /// <summary>
    /// Only when isLegacyVs is set, every wrapper rechecks its own configuration, and
    /// SharedProject's override does nothing. The wrappers are copied first because a recheck can
    /// reattach, which changes the table under the same lock.
    /// </summary>
    public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
    {
        if (isLegacyVs)
        {
            List<ProjectWrapper> wrappers = new List<ProjectWrapper>();
            lock (projects)
                wrappers.AddRange(projects.Values);

            foreach (var wrapper in wrappers)
                wrapper.OnConfigurationChanged();
        }
        return VSConstants.S_OK;
    }

    public int UpdateSolution_Begin(ref Int32 pfCancelUpdate)
    {
        return VSConstants.S_OK;
    }

    public int UpdateSolution_Cancel()
    {
        return VSConstants.S_OK;
    }

    public int UpdateSolution_Done(Int32 fSucceeded, Int32 fModified, Int32 fCancelCommand)
    {
        return VSConstants.S_OK;
    }

    public int UpdateSolution_StartUpdate(ref Int32 pfCancelUpdate)
    {
        return VSConstants.S_OK;
    }

    #endregion

    /// <summary>
    /// Compared with a hierarchy's type GUID in AttachProject and DetachProject, and used as the
    /// enumeration filter in AddExistingProjects.
    /// </summary>
    private static readonly Guid VS_CPP_PROJECT_GUID = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

    /// <summary>
    /// Holds the active configuration's canonical name. MatchesConfigName compares it with
    /// NameIncludingPlatform using exact, case-sensitive equality.
    /// </summary>
    class ConfigNameFilter
    {
        public String ConfigName;

        internal bool MatchesConfigName(IVCConfiguration configuration)
        {
            return configuration.NameIncludingPlatform == this.ConfigName;
        }
    }
}
