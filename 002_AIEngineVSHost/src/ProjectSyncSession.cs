/*
 * Collects edits to a Visual C++ project (files and folders added, removed or replaced) in a tree
 * of ProjectFolder objects, then applies them in one pass when the session is disposed. Callers
 * edit through RootFolder or the Sources and Headers folders in CategorizedFolders. Each edit
 * bumps the session's change counters, and some queue a folder in foldersToVerify. Dispose uses
 * those counters, the package information and the verification result to choose between two
 * routes. One route updates the loaded project through VCProjectEngine with ProjectWriter, after a
 * dry run that sizes a progress window. The other rewrites the project file as XML with
 * VcxprojEditor or VcprojEditor. All three writers map the same folder tree onto project filters
 * and file items, so every edit must be made before Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.Core.Tools;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF;

internal partial class ProjectSyncSession : IProjectEditContext, IDisposable {
    /// <summary>
    /// Incremented by AddFile, AddFileByFullPath, AddFolder and RemoveFileByName. Dispose compares
    /// it with the fast-import threshold from preferences, and a count above that threshold makes
    /// it rewrite the project file instead of editing the loaded project.
    /// </summary>
    private int smallChanges;
    /// <summary>
    /// Incremented by ReplaceContents and RemoveSubfolderByName. It only decides, together with
    /// smallChanges, whether Dispose has any work, and it is shown by ToString; it never forces a
    /// rewrite on its own.
    /// </summary>
    private int largeChanges;
    private int folderChanges;
    private readonly string origin;
    private bt4 project;
    /// <summary>
    /// Becomes true on the first ContainsFileWithName call, after which knownFileNames is not
    /// filled again.
    /// </summary>
    private bool fileNamesLoaded;
    private readonly string projectDirectory;
    /// <summary>
    /// Set by SetPackageInformation. When it has a value, Dispose compares its five fields with the
    /// same five macros expanded through the project and forces a rewrite if they differ.
    /// </summary>
    private ProjectPackageInformation? packageInformation;
    /// <summary>
    /// Set by RequestOfflineUpdate. Dispose treats it as an unconditional reason to rewrite the
    /// project file.
    /// </summary>
    private bool offlineUpdateRequested;
    /// <summary>
    /// Folders whose replaced contents hold at least one entry with an unexpanded path form.
    /// Dispose verifies them against the loaded project, or gives up and rewrites when there are
    /// more than 15.
    /// </summary>
    private HashSet<ProjectFolder> foldersToVerify = new HashSet<ProjectFolder>();
    private HashSet<string> knownFileNames = new HashSet<string>();

    /// <summary>
    /// The three top-level folders have no parent. Root stands for the project itself, and Sources
    /// and Headers stand for the filters the writers later find by extension list or name. The
    /// project directory taken from the full path is the base that every FileEntry uses to turn
    /// between relative and full paths.
    /// </summary>
    public ProjectSyncSession(bt4 project, string origin) {
        this.origin = origin;
        FullProjectPath = ((q11)project).z();
        projectDirectory = Path.GetDirectoryName(FullProjectPath);
        this.project = project;
        RootFolder = new ProjectFolder(this, ProjectFolder.FolderKind.Root);
        CategorizedFolders = new SourceAndHeaderFolders(new ProjectFolder(this, ProjectFolder.FolderKind.Sources), new ProjectFolder(this, ProjectFolder.FolderKind.Headers));
    }

    public SourceAndHeaderFolders CategorizedFolders { get; private set; }

    public IProjectFolderEditContext RootFolder { get; private set; }

    public string FullProjectPath { get; private set; }

    /// <summary>
    /// Goes through the root folder with no item type and no build exclusion, so choosing an item
    /// type is left to whichever writer runs.
    /// </summary>
    public void AddFile(string path) {
        RootFolder.AddFile(path, null, false);
    }

    /// <summary>
    /// The first call scans the collection once and stores only the file-name part of each path.
    /// Lookups then use the set's default comparer, which is case-sensitive, so "Main.c" and
    /// "main.c" are different names here.
    /// </summary>
    public bool ContainsFileWithName(string name) {
        if (!fileNamesLoaded) {
            fileNamesLoaded = true;
            foreach (VCFile file in project.b) {
                knownFileNames.Add(Path.GetFileName(file.FullPath));
            }
        }
        return knownFileNames.Contains(name);
    }

    /// <summary>
    /// Walks the project's files and renames only the first one whose RelativePath equals oldPath,
    /// ignoring case. If no file matches, nothing changes and no error is raised.
    /// </summary>
    public void ReplaceFile(string oldPath, string newPath) {
        foreach (VCFile file in project.b) {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, oldPath) == 0) {
                file.RelativePath = newPath;
                return;
            }
        }
    }

    private static void SaveWithRetry(Action<string> save, string path) {
        while (true) {
            try {
                save(path);
            } catch (UnauthorizedAccessException ex) {
                if (ErrorReporter.r("Failed to save " + path + ": " + ex.Message)) {
                    continue;
                }
                throw new OperationCanceledException();
            }
            break;
        }
    }

    /// <summary>
    /// Checks whether every queued folder already matches its filter in the loaded project. A match
    /// requires the same number of files, the same file names and the same stored path for each
    /// file. Any difference, any missing filter, or more than 300 ms spent returns true, which
    /// Dispose treats as the need to rewrite the project file.
    /// </summary>
    private bool FoldersNeedRewrite() {
        ActivityTimestamp started = new ActivityTimestamp();
        // Shared across all folders, so a filter on a common parent chain is resolved once and
        // reused.
        Dictionary<ProjectFolder, ProjectFolder.FilterNode> resolved = new Dictionary<ProjectFolder, ProjectFolder.FilterNode>();
        foreach (ProjectFolder folder in foldersToVerify) {
            ProjectFolder.FilterNode node = folder.ResolveFilter(resolved);
            // A folder whose filter cannot be found cannot be compared in place, so the answer is
            // a rewrite.
            if (node == null) {
                return true;
            }
            // The time limit is checked both before and after the possibly slow file listing. Once
            // it is exceeded, the method stops and reports that a rewrite is needed rather than
            // finishing the comparison.
            if (started.GetElapsedMilliseconds() > 300d) {
                return true;
            }
            Dictionary<string, VCFile> existingFiles = node.GetFiles();
            if (started.GetElapsedMilliseconds() > 300d) {
                return true;
            }
            // The counts must be equal. A replaced folder of 3 files checked against a filter that
            // holds 4 needs a rewrite, even when all 3 match.
            if (existingFiles.Count != folder.Files.Count) {
                return true;
            }
            foreach (KeyValuePair<string, ProjectFolder.FileEntry> entry in folder.Files) {
                VCFile existing;
                if (!existingFiles.TryGetValue(entry.Key, out existing)) {
                    return true;
                }
                // Compares the stored path, not the name. With ItemPath "$(X)\a.c" against a
                // project file whose unexpanded path is "src\a.c", the names agree but the paths
                // do not, so a rewrite is chosen.
                if (existing.UnexpandedRelativePath != entry.Value.ItemPath) {
                    return true;
                }
            }
            // A verified folder is marked so that ProjectWriter.SyncFolder skips its file loop;
            // its subfolders are still visited.
            folder.IsSynchronized = true;
        }
        return false;
    }

    /// <summary>
    /// Applies all pending edits. It first decides whether the project file must be rewritten, then
    /// either runs the editor for the file's extension or updates the loaded project through
    /// ProjectWriter. Large in-place updates run behind a modal progress window.
    /// </summary>
    public void Dispose() {
        // With no counted change and no package information there is nothing to write. A session
        // used only for lookups therefore leaves the project untouched.
        if (largeChanges == 0 && smallChanges == 0 && !packageInformation.HasValue) {
            return;
        }
        // For example, with a threshold of 50, fifty-one AddFile calls choose the rewrite route,
        // while fifty edit the loaded project in place.
        bool rewriteProjectFile = smallChanges > PopupServices.Preferences.Get().Common.GUI.FastFileImportThreshold;
        if (packageInformation.HasValue) {
            try {
                ProjectPackageInformation information = packageInformation.Value;
                // The five fields are joined with "|" in the same order as the macro string below,
                // for example "tc|1.0|bsp|2.0|path". The two strings are compared whole, so one
                // differing field is enough to rewrite.
                string requested = string.Join("|", new string[] { information.ToolchainID, information.ToolchainVersion, information.BSP_ID, information.BSP_VERSION, information.RelativeBSPPath });
                // If any step of this chain yields null, current is null and can never equal the
                // joined string, so the rewrite is chosen.
                string current = Enumerable.FirstOrDefault<h81>(((q11)project).y())?.c_2()?.ExpandMacros("$(ToolchainID)|$(ToolchainVersion)|$(BSP_ID)|$(BSP_VERSION)|$(RelativeBSPPath)");
                if (requested != current) {
                    rewriteProjectFile = true;
                }
            } catch {
                // Any failure while comparing package information is treated as a mismatch.
                rewriteProjectFile = true;
            }
        }
        if (offlineUpdateRequested) {
            rewriteProjectFile = true;
        }
        // Verification only runs when no earlier check has already chosen a rewrite.
        if (foldersToVerify.Count > 0 && !rewriteProjectFile) {
            // With 16 or more queued folders the rewrite is chosen without checking any of them.
            if (foldersToVerify.Count > 15) {
                rewriteProjectFile = true;
            } else {
                try {
                    if (FoldersNeedRewrite()) {
                        rewriteProjectFile = true;
                    }
                } catch {
                    // A failure during verification is treated as a mismatch.
                    rewriteProjectFile = true;
                }
            }
        }
        if (rewriteProjectFile) {
            string projectPath = FullProjectPath;
            // The extension test ignores case, so "App.VCXPROJ" is handled by the vcxproj editor.
            // Any other extension throws, and no edit is written in that case.
            if (projectPath.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase)) {
                using (project.n()) {
                    VcxprojEditor editor = new VcxprojEditor(projectPath);
                    editor.Apply(this);
                }
            } else if (projectPath.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase)) {
                using (project.n()) {
                    VcprojEditor editor = new VcprojEditor(projectPath);
                    editor.Apply(this);
                }
            } else {
                throw new Exception("Unsupported project file extension for " + projectPath);
            }
        } else {
            // The dry-run writer walks the same tree without modifying the project. It adds one
            // Progress step for each file entry, each file removed from a replaced folder and each
            // removed subfolder, and that total sizes the progress display.
            ProjectWriter dryRun = new ProjectWriter(project.u, ((q11)project).z(), true);
            dryRun.Apply(this);
            int totalSteps = dryRun.Progress.Progress;
            dryRun.Progress.Maximum = totalSteps;
            ProjectWriter writer = new ProjectWriter(project.u, ((q11)project).z(), false);
            // More than 10 steps shows a modal window. The real write starts only once the window
            // has rendered, and the window is closed in a finally block, so the dialog returns
            // even when the write throws. DoEvents on every progress change lets the window
            // repaint while the write runs inside its event handler.
            if (totalSteps > 10) {
                SourceAddingProgressWindow window = new SourceAddingProgressWindow { DataContext = writer.Progress };
                writer.Progress.Maximum = totalSteps;
                writer.Progress.PropertyChanged += (sender, args) => System.Windows.Forms.Application.DoEvents();
                window.ContentRendered += (sender, args) => {
                    try {
                        writer.Apply(this);
                    } finally {
                        window.Close();
                    }
                };
                PopupServices.ShowDialog(window);
                // ShowDialog returns only after the handler has closed the window, so the write is
                // already done and must not run again below.
                return;
            }
            // Ten steps or fewer are written directly, without a window.
            writer.Apply(this);
        }
    }

    public override string ToString() {
        // Shows only the two counters that decide whether Dispose has work, for example "(1 large
        // and 12 small changes pending)".
        return string.Format("({0} large and {1} small changes pending)", largeChanges, smallChanges);
    }

    public void SetPackageInformation(ProjectPackageInformation information) {
        // A later call replaces an earlier value. Setting it alone is enough to make Dispose run
        // the comparison.
        packageInformation = information;
    }

    public void RequestOfflineUpdate() {
        // Sets a flag only; the rewrite itself happens when the session is disposed.
        offlineUpdateRequested = true;
    }

    private partial class ProjectFolder : IProjectFolderEditContext {
        /// <summary>
        /// The owning session, whose counters and foldersToVerify every edit on this folder
        /// updates.
        /// </summary>
        private ProjectSyncSession session;
        /// <summary>
        /// Set by FoldersNeedRewrite when the folder already matches the project, which lets
        /// ProjectWriter skip its files.
        /// </summary>
        public bool IsSynchronized;
        /// <summary>
        /// The extension list given to AddFolder. Only ProjectWriter uses it, and only when it
        /// creates a new filter; an existing filter keeps its own list.
        /// </summary>
        public string FilterName;
        /// <summary>
        /// True only on placeholders made by RemoveSubfolderByName. The writers delete the matching
        /// filter and everything under it.
        /// </summary>
        public bool IsRemoved;
        /// <summary>
        /// Set by ReplaceContents. The writers then remove files that are already in the matching
        /// filter but are not in Files.
        /// </summary>
        public bool ContentsReplaced;
        private readonly string name;
        private readonly ProjectFolder parent;
        private FolderKind kind;
        /// <summary>
        /// Keyed by file name ignoring case, so two paths with the same name collide. Adding
        /// "src\a.c" and then "lib\A.C" leaves only the second entry.
        /// </summary>
        public readonly Dictionary<string, FileEntry> Files = new Dictionary<string, FileEntry>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by folder name ignoring case. Each key maps to a nested filter of the same name.
        /// </summary>
        public readonly Dictionary<string, ProjectFolder> Subfolders = new Dictionary<string, ProjectFolder>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Used for subfolders. Their kind stays Unspecified, so ResolveFilter finds them through
        /// their parent instead.
        /// </summary>
        public ProjectFolder(ProjectSyncSession session, ProjectFolder parent, string name) {
            this.session = session;
            this.parent = parent;
            this.name = name;
        }

        /// <summary>
        /// Top-level folders have no parent and no name. The kind tells ResolveFilter which project
        /// filter the folder stands for.
        /// </summary>
        public ProjectFolder(ProjectSyncSession session, FolderKind kind) : this(session, null, null) {
            this.kind = kind;
        }

        public void AddFile(string path, string itemType = null, bool excludeFromBuild = false) {
            // Any pending entry with the same file name, including a removal marker, is replaced.
            session.smallChanges++;
            Files[Path.GetFileName(path)] = new FileEntry(path, session.projectDirectory) { ItemType = itemType, ExcludeFromBuild = excludeFromBuild };
        }

        /// <summary>
        /// A relative path is accepted here too, because FileEntry combines it with the project
        /// directory.
        /// </summary>
        public void AddFileByFullPath(string fullPath, AdvancedFileConfiguration configuration = null) {
            session.smallChanges++;
            Files[Path.GetFileName(fullPath)] = new FileEntry(fullPath, session.projectDirectory) { Configuration = configuration };
        }

        /// <summary>
        /// Returns the existing subfolder when the name is already present, so repeated calls share
        /// one node. Every call still counts as a small change. A null filter keeps any extension
        /// list set earlier.
        /// </summary>
        public IProjectFolderEditContext AddFolder(string name, string filter = null) {
            session.smallChanges++;
            session.folderChanges++;
            ProjectFolder folder;
            if (!Subfolders.TryGetValue(name, out folder)) {
                Subfolders[name] = folder = new ProjectFolder(session, this, name);
            }
            if (filter != null) {
                folder.FilterName = filter;
            }
            return folder;
        }

        public void RemoveFileByName(string name) {
            // Stores a removal marker under the same key AddFile would use, so it replaces any
            // pending add of that name. RelativePath is reset to the name as given, because
            // VcprojEditor matches by RelativePath and VcxprojEditor by ItemPath, while
            // ProjectWriter matches by the full path the constructor derived.
            Files[Path.GetFileName(name)] = new FileEntry(name, session.projectDirectory) { IsRemoved = true, RelativePath = name };
            session.smallChanges++;
        }

        public void RemoveSubfolderByName(string name) {
            // Replaces any pending subfolder of that name with an empty placeholder, which
            // discards the files and subfolders queued under it earlier in the session.
            Subfolders[name] = new ProjectFolder(session, this, name) { IsRemoved = true };
            session.largeChanges++;
            session.folderChanges++;
        }

        /// <summary>
        /// Clears the pending entries and marks the folder as replaced, so the writers later drop
        /// project files that are not in the new list. This counts as one large change and no small
        /// changes, so however long the list is, it never pushes the session over the fast-import
        /// threshold.
        /// </summary>
        public void ReplaceContents(FlexibleFileReference[] files) {
            Files.Clear();
            ContentsReplaced = true;
            foreach (FlexibleFileReference file in files) {
                string itemType = null;
                // Only assembler files get an explicit item type here; every other type is left to
                // the writer.
                if (file.ExpandedFullPath.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase)) {
                    itemType = "ClCompile";
                }
                FileEntry entry = new FileEntry(file.ExpandedFullPath, session.projectDirectory) { ItemType = itemType, UnexpandedForm = file.UnexpandedFormIfRelevant, Configuration = file.AdditionalConfiguration };
                // An entry that keeps an unexpanded path form queues the folder, so Dispose can
                // check whether the project already stores that form.
                if (entry.UnexpandedForm != null) {
                    session.foldersToVerify.Add(this);
                }
                Files[Path.GetFileName(file.ExpandedFullPath)] = entry;
            }
            session.largeChanges++;
        }

        /// <summary>
        /// Finds the loaded project's filter for this folder by walking up to a top-level folder
        /// and then down by name, caching every result in resolved. A null result means no matching
        /// filter, and FoldersNeedRewrite then chooses a rewrite.
        /// </summary>
        internal FilterNode ResolveFilter(Dictionary<ProjectFolder, FilterNode> resolved) {
            FilterNode node;
            if (resolved.TryGetValue(this, out node)) {
                return node;
            }
            if (parent != null) {
                // For a folder "Drivers" under Sources, this resolves the Sources filter first and
                // then looks up "Drivers" among its child filters.
                FilterNode parentNode = parent.ResolveFilter(resolved);
                if (parentNode == null) {
                    return null;
                }
                Dictionary<string, FilterNode> children = parentNode.ChildFilters;
                FilterNode child;
                // The child list is null when reading the parent's child filters failed, and that
                // is treated as not found.
                if (children == null) {
                    child = null;
                } else {
                    child = DataExtensions.GetOrDefault<string, FilterNode>(children, name);
                }
                node = child;
            } else {
                // A failure while finding a top-level filter is swallowed, so node stays null. A
                // kind of Unspecified with no parent also leaves null.
                try {
                    switch (kind) {
                    case FolderKind.Sources:
                        node = FilterNode.Create(ProjectWriter.FindSourcesFilter(session.project.u, null));
                        break;
                    case FolderKind.Headers:
                        node = FilterNode.Create(ProjectWriter.FindHeadersFilter(session.project.u, null));
                        break;
                    case FolderKind.Root:
                        node = new FilterNode.VcProjectItemContainer(session.project.u);
                        break;
                    }
                } catch {
                }
            }
            // Null results are cached as well, so a failed lookup is not repeated for sibling
            // folders.
            resolved[this] = node;
            return node;
        }

        /// <summary>
        /// One pending file, holding both its full path and its path relative to the project
        /// directory. Removal markers and replaced contents use the same type, with IsRemoved and
        /// UnexpandedForm telling them apart.
        /// </summary>
        public class FileEntry {
            public bool ExcludeFromBuild;
            public string RelativePath;
            public string FullPath;
            public string ItemType;
            public AdvancedFileConfiguration Configuration;
            public bool IsRemoved;
            public string UnexpandedForm;

            public string IncludePath {
                get {
                    // Relative paths get a leading ".\" unless they already start with ".\" or
                    // "..\". For example, "src\a.c" becomes ".\src\a.c", while "..\lib\b.c" and
                    // rooted paths are returned unchanged.
                    if (RelativePath.StartsWith(".\\") || RelativePath.StartsWith("..\\") || Path.IsPathRooted(RelativePath)) {
                        return RelativePath;
                    }
                    return ".\\" + RelativePath;
                }
            }

            public string ItemPath {
                get {
                    // The path written into vcxproj items. It is the unexpanded form when
                    // ReplaceContents supplied one, otherwise the relative path.
                    return UnexpandedForm ?? RelativePath;
                }
            }

            /// <summary>
            /// A rooted path keeps FullPath and takes RelativePath from NameHelper.l against the
            /// base directory. A relative path is treated as relative to that directory, so
            /// "src\a.c" with base "C:\p" gives FullPath "C:\p\src\a.c".
            /// </summary>
            public FileEntry(string path, string baseDirectory) {
                if (Path.IsPathRooted(path)) {
                    FullPath = path;
                    RelativePath = NameHelper.l(baseDirectory, path, false);
                    return;
                }
                FullPath = Path.Combine(baseDirectory, path);
                RelativePath = path;
            }
        }

        public abstract partial class FilterNode {
            /// <summary>
            /// Null when the child filters could not be read; ResolveFilter treats that the same as
            /// a missing child.
            /// </summary>
            public abstract Dictionary<string, FilterNode> ChildFilters {
                get;
            }

            /// <summary>
            /// Keyed by file name. FoldersNeedRewrite compares these keys with the keys of
            /// ProjectFolder.Files.
            /// </summary>
            public abstract Dictionary<string, VCFile> GetFiles();

            /// <summary>
            /// Turns a missing filter into a null node, so ResolveFilter reports "not found"
            /// instead of failing.
            /// </summary>
            internal static FilterNode Create(VCFilter filter) {
                if (filter == null) {
                    return null;
                }
                return new VcFilterNode(filter);
            }

            /// <summary>
            /// Wraps one VCFilter from the loaded project for the read-only comparison in
            /// FoldersNeedRewrite.
            /// </summary>
            public class VcFilterNode : FilterNode {
                private Dictionary<string, FilterNode> childFilters;
                private readonly VCFilter filter;

                public VcFilterNode(VCFilter filter) {
                    this.filter = filter;
                }

                public override Dictionary<string, FilterNode> ChildFilters {
                    get {
                        // Built on first access and kept afterwards. If building fails, the field
                        // stays null and the next access tries again.
                        if (childFilters == null) {
                            try {
                                childFilters = DataExtensions.ToOverridingDictionary<string, FilterNode, VCFilter>(((IVCCollection)filter.Filters).OfType<VCFilter>(), f => f.Name, f => new VcFilterNode(f), null);
                            } catch {
                            }
                        }
                        return childFilters;
                    }
                }

                public override Dictionary<string, VCFile> GetFiles() {
                    // Built again on every call. FoldersNeedRewrite calls it once per folder and
                    // checks the time limit around it.
                    return DataExtensions.ToOverridingDictionary<string, VCFile>(((IVCCollection)filter.Files).OfType<VCFile>(), f => f.Name, null);
                }
            }
        }

        /// <summary>
        /// Unspecified, the default, marks subfolders. The other three values mark the session's
        /// top-level folders.
        /// </summary>
        public enum FolderKind {
            Unspecified = 0,
            Sources = 1,
            Headers = 2,
            Root = 3,
        }
    }

    /// <summary>
    /// Applies the folder tree to the loaded project through the VCProjectEngine object model. In
    /// dry-run mode the same walk only counts progress steps, and the project is not touched.
    /// </summary>
    private class ProjectWriter {
        /// <summary>
        /// Found once when the writer is built and possibly null. A null filter makes Apply sync
        /// that folder against the project root, so its files are added at the top level.
        /// </summary>
        private VCFilter sourcesFilter;
        private VCFilter headersFilter;
        private readonly VCProject project;
        private bool dryRun;
        private readonly string projectDirectory;
        /// <summary>
        /// Counts steps as the walk proceeds and serves as the data source of the progress window
        /// in Dispose.
        /// </summary>
        public SourceAddingProgressWindow.ProgressContext Progress = new SourceAddingProgressWindow.ProgressContext();

        public ProjectWriter(VCProject project, string projectPath, bool dryRun) {
            this.project = project;
            projectDirectory = Path.GetDirectoryName(projectPath);
            this.dryRun = dryRun;
            VCFilter[] filters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            sourcesFilter = FindSourcesFilter(project, filters);
            headersFilter = FindHeadersFilter(project, filters);
        }

        public static VCFilter FindSourcesFilter(VCProject project, VCFilter[] filters = null) {
            if (filters == null) {
                filters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            }
            // The first filter whose extension list contains "cpp" as a substring wins, for
            // example "cpp;c;cc". Failing that, the first whose lower-cased name contains "source
            // files" is chosen, and the result is null if neither is found.
            VCFilter result = filters.FirstOrDefault(f => f.Filter.Contains("cpp"));
            if (result == null) {
                result = filters.FirstOrDefault(f => f.Name.ToLower().Contains("source files"));
            }
            return result;
        }

        public static VCFilter FindHeadersFilter(VCProject project, VCFilter[] filters = null) {
            if (filters == null) {
                filters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            }
            // The same search as for sources, using "hpp" and "header files".
            VCFilter result = filters.FirstOrDefault(f => f.Filter.Contains("hpp"));
            if (result == null) {
                result = filters.FirstOrDefault(f => f.Name.ToLower().Contains("header files"));
            }
            return result;
        }

        /// <summary>
        /// Applies one folder and then its subfolders recursively. A removed folder deletes its
        /// filter. Otherwise the pending files are matched against the filter's existing files by
        /// normalised full path, and unmatched entries are added. When the contents were replaced,
        /// existing files nobody asked for are removed.
        /// </summary>
        private void SyncFolder(ProjectFolder folder, VCFilter filter) {
            if (folder == null) {
                return;
            }
            if (folder.IsRemoved) {
                // Removing a filter counts as one step, even though it drops everything under it.
                if (!dryRun && filter != null) {
                    filter.Remove();
                }
                Progress.Progress++;
            } else if (!folder.IsSynchronized) {
                ExistingFile existing;
                // Keys are normalised by turning backslashes into slashes and calling GetFullPath.
                // This makes "C:\p\src\..\a.c" and "C:/p/a.c" the same key "C:\p\a.c", and the
                // comparer ignores case.
                Dictionary<string, ExistingFile> existingFiles = new Dictionary<string, ExistingFile>(StringComparer.InvariantCultureIgnoreCase);
                if (filter != null) {
                    foreach (VCFile file in ((IVCCollection)filter.Files).OfType<VCFile>()) {
                        existingFiles[Path.GetFullPath(file.FullPath.Replace('\\', '/'))] = new ExistingFile(file);
                    }
                }
                foreach (ProjectFolder.FileEntry entry in folder.Files.Values) {
                    Progress.Progress++;
                    Progress.CurrentFileName = Path.GetFileName(entry.RelativePath);
                    // A dry run only counts entries. Nothing is matched or added, so every
                    // existing file of a replaced folder is counted again as a removal below.
                    if (!dryRun) {
                        if (existingFiles.TryGetValue(Path.GetFullPath(entry.FullPath.Replace('\\', '/')), out existing)) {
                            existing.Matched = true;
                            if (entry.IsRemoved) {
                                existing.File.Remove();
                            }
                        } else if (!entry.IsRemoved) {
                            // The relative path is tried first and the full path on failure. If
                            // both fail, the error is logged, the file is skipped, and the
                            // remaining entries are still processed.
                            try {
                                VCFile added = null;
                                try {
                                    if (filter != null) {
                                        added = (VCFile)filter.AddFile(entry.RelativePath);
                                    } else {
                                        added = (VCFile)project.AddFile(entry.RelativePath);
                                    }
                                } catch {
                                    if (filter != null) {
                                        added = (VCFile)filter.AddFile(entry.FullPath);
                                    } else {
                                        added = (VCFile)project.AddFile(entry.FullPath);
                                    }
                                }
                                ApplyFileSettings(added, entry);
                            } catch (Exception ex) {
                                Diagnostics2.o.c(ex, "Failed to add " + entry.RelativePath);
                            }
                        }
                    }
                }
                // Existing files that no pending entry matched are removed only when the folder's
                // contents were replaced, and each removal is one step.
                if (folder.ContentsReplaced) {
                    foreach (ExistingFile file in existingFiles.Values) {
                        if (!file.Matched) {
                            Progress.Progress++;
                            if (!dryRun) {
                                file.File.Remove();
                            }
                        }
                    }
                }
            }
            // Subfolders are handled even for folders that were verified or had no file changes.
            foreach (KeyValuePair<string, ProjectFolder> subfolder in folder.Subfolders) {
                if (subfolder.Value.IsRemoved) {
                    Progress.Progress++;
                    if (!dryRun) {
                        IVCCollection filters;
                        if (filter != null) {
                            filters = (IVCCollection)filter.Filters;
                        } else {
                            filters = (IVCCollection)project.Filters;
                        }
                        // The filter name is compared exactly, with case. If no filter has that
                        // name, nothing is removed and no error is raised.
                        filters.OfType<VCFilter>().FirstOrDefault(f => f.Name == subfolder.Key)?.Remove();
                    }
                } else {
                    VCFilter subfilter;
                    if (filter != null) {
                        subfilter = ((IVCCollection)filter.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == subfolder.Key);
                        // New filters are created only outside a dry run. In a dry run a new
                        // subfolder recurses with a null filter, which is harmless because nothing
                        // is written.
                        if (subfilter == null && !dryRun) {
                            subfilter = (VCFilter)filter.AddFilter(subfolder.Key);
                            if (subfolder.Value.FilterName != null) {
                                // The extension list is applied only to filters created here.
                                subfilter.Filter = subfolder.Value.FilterName;
                            }
                        }
                    } else {
                        subfilter = ((IVCCollection)project.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == subfolder.Key);
                        if (subfilter == null && !dryRun) {
                            subfilter = (VCFilter)project.AddFilter(subfolder.Key);
                            if (subfolder.Value.FilterName != null) {
                                subfilter.Filter = subfolder.Value.FilterName;
                            }
                        }
                    }
                    SyncFolder(subfolder.Value, subfilter);
                }
            }
        }

        /// <summary>
        /// Copies the entry's item type, build exclusion and conditional settings onto a file just
        /// added to the project. An empty item type leaves the file's own type in place.
        /// </summary>
        private void ApplyFileSettings(VCFile file, ProjectFolder.FileEntry entry) {
            if (!string.IsNullOrEmpty(entry.ItemType) && entry.ItemType != file.ItemType) {
                file.ItemType = entry.ItemType;
            }
            if (entry.ExcludeFromBuild) {
                try {
                    IVCCollection configurations = (IVCCollection)file.FileConfigurations;
                    // The configuration collection is indexed from 1, so the loop runs from 1 to
                    // Count inclusive. A failure is logged, and the remaining settings are still
                    // applied.
                    for (int index = 1; index <= configurations.Count; index++) {
                        ((VCFileConfiguration)configurations.Item(index)).ExcludedFromBuild = true;
                    }
                } catch (Exception ex) {
                    Diagnostics2.o.c(ex, "Failed to exclude " + entry.RelativePath + " from build");
                }
            }
            if (entry.Configuration?.Settings != null) {
                IVCCollection configurations = (IVCCollection)file.FileConfigurations;
                foreach (ConditionalSetting setting in entry.Configuration.Settings) {
                    // As in the project file writer, a per-configuration setting goes to the
                    // configuration of that name on the VisualGDB platform, and one without a
                    // name to every configuration.
                    for (int index = 1; index <= configurations.Count; index++) {
                        VCFileConfiguration configuration = (VCFileConfiguration)configurations.Item(index);
                        // For example, ConfigurationName "Debug" matches only the configuration
                        // named "Debug|VisualGDB", and a null name matches every configuration.
                        if (setting.ConfigurationName == null || configuration.Name == setting.ConfigurationName + "|VisualGDB") {
                            ((IVCRulePropertyStorage)configuration.Tool).SetPropertyValue(setting.SettingName, setting.SettingValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sources is applied first, then Headers, then Root. The casts hold because the session
        /// itself creates all three as ProjectFolder objects.
        /// </summary>
        public void Apply(ProjectSyncSession session) {
            SyncFolder((ProjectFolder)session.CategorizedFolders.Sources, sourcesFilter);
            SyncFolder((ProjectFolder)session.CategorizedFolders.Headers, headersFilter);
            SyncFolder((ProjectFolder)session.RootFolder, null);
        }

        /// <summary>
        /// One file already in a filter. Matched records whether any pending entry refers to it, so
        /// replaced folders can drop the rest.
        /// </summary>
        private class ExistingFile {
            public bool Matched;
            public readonly VCFile File;

            public ExistingFile(VCFile file) {
                File = file;
            }
        }
    }

    private partial class VcxprojEditor {
        private string projectPath;
        private readonly XmlDocument projectDocument;
        private readonly XmlDocument filtersDocument;
        private XmlNamespaceManager projectNamespaces;
        private XmlNamespaceManager filtersNamespaces;
        /// <summary>
        /// Project items by their Include value, ignoring case. When the file lists the same
        /// Include twice, the later element is the one kept here.
        /// </summary>
        private Dictionary<string, XmlItem> itemsByInclude;
        /// <summary>
        /// The ItemGroup in the filters document that holds Filter definitions. It is the parent of
        /// the first Filter found, or a new group.
        /// </summary>
        private readonly XmlElement filterGroup;
        /// <summary>
        /// The ItemGroup that receives new project items. It is the parent of the first ClCompile
        /// or ClInclude element, or a new group appended to the project.
        /// </summary>
        private readonly XmlElement itemGroup;
        /// <summary>
        /// The ItemGroup in the filters document that receives an item's filter entry.
        /// </summary>
        private readonly XmlElement filterItemGroup;
        /// <summary>
        /// Every filter by its full backslash-separated name, for example "Source Files\Drivers",
        /// ignoring case.
        /// </summary>
        private Dictionary<string, XmlFilter> filtersByName;
        /// <summary>
        /// Filters whose names contain no backslash, that is, the top of the filter tree.
        /// </summary>
        private Dictionary<string, XmlFilter> rootFilters;
        /// <summary>
        /// Null when there is no filters document or no filter qualifies, and null for headers
        /// under the same conditions.
        /// </summary>
        private readonly XmlFilter sourcesFilter;
        private readonly XmlFilter headersFilter;
        /// <summary>
        /// Every item parsed or written. An item reused by SyncFolder is appended again.
        /// </summary>
        private List<XmlItem> allItems;
        private List<XmlFilter> allFilters;
        private const string MSBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
        private const string PackageDefinitionsLabel = "VisualGDBPackageDefinitions";
        private const string FindComponentsLabel = "VisualGDBFindComponents";

        /// <summary>
        /// Loads the vcxproj and, if it exists, the matching .filters file next to it. It indexes
        /// items by Include, rebuilds the filter tree from the backslash-separated names, and links
        /// each item to its filter entry. It then picks the sources and headers filters the way
        /// ProjectWriter does, except that the extension must be a whole list entry and the name
        /// must match exactly.
        /// </summary>
        public VcxprojEditor(string projectPath) {
            itemsByInclude = new Dictionary<string, XmlItem>(StringComparer.InvariantCultureIgnoreCase);
            filtersByName = new Dictionary<string, XmlFilter>(StringComparer.InvariantCultureIgnoreCase);
            rootFilters = new Dictionary<string, XmlFilter>(StringComparer.InvariantCultureIgnoreCase);
            allItems = new List<XmlItem>();
            allFilters = new List<XmlFilter>();
            this.projectPath = projectPath;
            projectDocument = new XmlDocument();
            projectDocument.Load(projectPath);
            projectNamespaces = new XmlNamespaceManager(projectDocument.NameTable);
            projectNamespaces.AddNamespace("x", MSBuildNamespace);
            string filtersPath = string.Concat(projectPath, ".filters");
            // Without a filters file, all filter fields stay null, and files are written with no
            // filter entries.
            if (System.IO.File.Exists(filtersPath)) {
                filtersDocument = new XmlDocument();
                filtersDocument.Load(filtersPath);
                filtersNamespaces = new XmlNamespaceManager(projectDocument.NameTable);
                filtersNamespaces.AddNamespace("x", MSBuildNamespace);
            }
            // Every direct child of every ItemGroup is read. Only those with a non-empty Include
            // become items; the rest can only supply the group.
            foreach (XmlElement element in projectDocument.DocumentElement.SelectNodes("x:ItemGroup/*", projectNamespaces)) {
                string include = element.GetAttribute("Include");
                if (!string.IsNullOrEmpty(include)) {
                    XmlItem item = new XmlItem(element);
                    itemsByInclude[include] = item;
                    allItems.Add(item);
                }
                if (itemGroup == null) {
                    if (element.Name == "ClCompile" || element.Name == "ClInclude") {
                        itemGroup = element.ParentNode as XmlElement;
                    }
                }
            }
            if (itemGroup == null) {
                itemGroup = projectDocument.DocumentElement.AppendChild(projectDocument.CreateElement("ItemGroup", MSBuildNamespace)) as XmlElement;
            }
            if (filtersDocument != null) {
                foreach (XmlElement element in filtersDocument.DocumentElement.SelectNodes("x:ItemGroup/x:Filter", filtersNamespaces)) {
                    string include = element.GetAttribute("Include");
                    if (!string.IsNullOrEmpty(include)) {
                        XmlNode extensionsNode = element.SelectSingleNode("x:Extensions", filtersNamespaces);
                        // The Extensions text is split on ";" without trimming, so "cpp;c" gives
                        // "cpp" and "c". No Extensions element leaves the list null, and such a
                        // filter never matches by extension.
                        List<string> extensions = extensionsNode?.InnerXml?.Split(';').ToList();
                        XmlFilter filter = new XmlFilter(include, element, extensions);
                        filtersByName[include] = filter;
                        allFilters.Add(filter);
                        if (filterGroup == null) {
                            filterGroup = element.ParentNode as XmlElement;
                        }
                    }
                }
                if (filterGroup == null) {
                    filterGroup = filtersDocument.DocumentElement.AppendChild(filtersDocument.CreateElement("ItemGroup", MSBuildNamespace)) as XmlElement;
                }
                // The loop runs over a snapshot because it adds missing parents to filtersByName.
                // "Source Files\Drivers" attaches to "Source Files" under the key "Drivers", while
                // a name with no backslash becomes a root filter.
                foreach (XmlFilter filter in filtersByName.Values.ToArray()) {
                    int separator = filter.Name.LastIndexOf('\\');
                    if (separator != -1) {
                        string parentName = filter.Name.Substring(0, separator);
                        XmlFilter parent;
                        if (!filtersByName.TryGetValue(parentName, out parent)) {
                            // A parent that is referenced but not defined gets a new Filter
                            // element with a fresh braced GUID as its UniqueIdentifier.
                            XmlElement parentElement = filterGroup.AppendChild(filtersDocument.CreateElement("Filter", MSBuildNamespace)) as XmlElement;
                            parentElement.SetAttribute("Include", parentName);
                            parentElement.AppendChild(filtersDocument.CreateElement("UniqueIdentifier", MSBuildNamespace)).InnerText = string.Concat("{", Guid.NewGuid().ToString(), "}");
                            filtersByName[parentName] = parent = new XmlFilter(parentName, parentElement, null);
                        }
                        parent.Subfilters[filter.Name.Substring(separator + 1)] = filter;
                    } else {
                        rootFilters[filter.Name] = filter;
                    }
                }
                // Each non-Filter entry whose Include is a known project item is linked to that
                // item. If it also names a known filter, it is registered there under its file
                // name.
                foreach (XmlElement element in filtersDocument.DocumentElement.SelectNodes("x:ItemGroup/*", filtersNamespaces)) {
                    if (element.Name != "Filter") {
                        string include = element.GetAttribute("Include");
                        XmlItem item;
                        if (!string.IsNullOrEmpty(include) && itemsByInclude.TryGetValue(include, out item)) {
                            item.FilterElement = element;
                            string filterName = (element.SelectSingleNode("x:Filter", filtersNamespaces) as XmlElement)?.InnerText;
                            XmlFilter filter;
                            if (!string.IsNullOrEmpty(filterName) && filtersByName.TryGetValue(filterName, out filter)) {
                                // Keyed by file name ignoring case, so two items named "a.c" in
                                // one filter keep only the later one.
                                filter.Items[Path.GetFileName(include)] = item;
                                if (filterItemGroup == null) {
                                    filterItemGroup = element.ParentNode as XmlElement;
                                }
                            }
                        }
                    }
                }
                if (filterItemGroup == null) {
                    filterItemGroup = filtersDocument.DocumentElement.AppendChild(filtersDocument.CreateElement("ItemGroup", MSBuildNamespace)) as XmlElement;
                }
                Dictionary<string, XmlFilter>.ValueCollection filters = filtersByName.Values;
                XmlFilter sources = filters.FirstOrDefault(f => f.MatchesExtension("cpp"));
                if (sources == null) {
                    sources = filters.FirstOrDefault(f => f.Name.ToLower() == "source files");
                }
                sourcesFilter = sources;
                XmlFilter headers = filters.FirstOrDefault(f => f.MatchesExtension("hpp"));
                if (headers == null) {
                    headers = filters.FirstOrDefault(f => f.Name.ToLower() == "header files");
                }
                headersFilter = headers;
            }
        }

        private void AppendTextElement(XmlElement parent, string name, string value) {
            if (DataExtensions.IsNullOrEmpty(value)) {
                return;
            }
            XmlElement element = parent.OwnerDocument.CreateElement(name, MSBuildNamespace);
            element.InnerText = value ?? "";
            parent.AppendChild(element);
        }

        /// <summary>
        /// Applies one folder to the project XML and then recurses into its subfolders. Files are
        /// matched by ItemPath against items parsed or added earlier. New items go into itemGroup,
        /// with a filter entry when a filter exists. Marks such as IsRemoved and IsPresent are set
        /// on the parsed objects, and existing elements are not removed here.
        /// </summary>
        private void SyncFolder(ProjectFolder folder, XmlFilter filter) {
            if (folder == null) {
                return;
            }
            // Extensions come from preferences. Headers are read second, so an extension listed as
            // both source and header is treated as a header. With sources "c;cpp", "main.c" maps
            // to true and becomes ClCompile.
            Dictionary<string, bool> isSourceByExtension = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            foreach (string extension in (PopupServices.Preferences.Get().Common.Files.SourceExtensionsToImport ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                isSourceByExtension[extension] = true;
            }
            foreach (string extension in (PopupServices.Preferences.Get().Common.Files.HeaderExtensionsToImport ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                isSourceByExtension[extension] = false;
            }
            // A removed folder with no filter has nothing to mark, so it falls through and does
            // nothing.
            if (folder.IsRemoved) {
                if (filter != null) {
                    filter.MarkDeleted();
                    return;
                }
            } else {
                foreach (KeyValuePair<string, ProjectFolder.FileEntry> entry in folder.Files) {
                    XmlItem item;
                    // An item already marked removed is not matched, so re-adding the same path
                    // reuses its element in the branch below.
                    if (itemsByInclude.TryGetValue(entry.Value.ItemPath, out item) && !item.IsRemoved) {
                        if (entry.Value.IsRemoved) {
                            item.IsRemoved = true;
                        } else {
                            item.IsPresent = true;
                        }
                    } else if (!entry.Value.IsRemoved) {
                        // The type is chosen in this order: the entry's own type, the preference
                        // lists, ".s" as ClCompile, ".a", ".lib" and ".o" as Library, and None
                        // otherwise. For example, "startup.s" missing from the lists becomes
                        // ClCompile, and "readme.txt" becomes None.
                        string itemType = entry.Value.ItemType;
                        if (itemType == null) {
                            bool isSource;
                            if (isSourceByExtension.TryGetValue(Path.GetExtension(entry.Key).TrimStart('.'), out isSource)) {
                                itemType = isSource ? "ClCompile" : "ClInclude";
                            } else if (entry.Key.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase)) {
                                itemType = "ClCompile";
                            } else if (entry.Key.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) || entry.Key.EndsWith(".lib", StringComparison.InvariantCultureIgnoreCase) || entry.Key.EndsWith(".o", StringComparison.InvariantCultureIgnoreCase)) {
                                itemType = "Library";
                            } else {
                                itemType = "None";
                            }
                        }
                        if (item == null) {
                            item = new XmlItem(itemGroup.AppendChild(projectDocument.CreateElement(itemType, MSBuildNamespace)) as XmlElement);
                        } else {
                            // A reused element stays in the project, and its old filter entry
                            // gives way to the one written below.
                            item.IsRemoved = false;
                            item.FilterElement?.ParentNode?.RemoveChild(item.FilterElement);
                            item.FilterElement = null;
                        }
                        item.IsPresent = true;
                        // ItemPath keeps an unexpanded form, so the project stores that form
                        // rather than the resolved path.
                        item.Element.SetAttribute("Include", entry.Value.ItemPath);
                        allItems.Add(item);
                        itemsByInclude[entry.Value.ItemPath] = item;
                        if (entry.Value.Configuration?.Settings != null) {
                            foreach (ConditionalSetting setting in entry.Value.Configuration.Settings) {
                                // A named configuration gives, for example for "Debug", the
                                // condition "'$(Configuration)|$(Platform)'=='Debug|VisualGDB'". A
                                // null name writes the setting with no condition.
                                string condition = null;
                                if (setting.ConfigurationName != null) {
                                    condition = "'$(Configuration)|$(Platform)'=='" + setting.ConfigurationName + "|VisualGDB'";
                                }
                                // An existing setting element is reused only when its Condition
                                // matches exactly, with a missing attribute read as empty. A Debug
                                // value and an unconditional value therefore live side by side.
                                XmlElement settingElement = item.Element.SelectNodes("x:" + setting.SettingName, projectNamespaces).OfType<XmlElement>().FirstOrDefault(el => (el.GetAttribute("Condition") ?? "") == (condition ?? ""));
                                if (settingElement == null) {
                                    settingElement = item.Element.OwnerDocument.CreateElement(setting.SettingName, MSBuildNamespace);
                                    item.Element.AppendChild(settingElement);
                                }
                                settingElement.InnerText = setting.SettingValue;
                                if (condition != null) {
                                    settingElement.SetAttribute("Condition", condition);
                                }
                            }
                        }
                        // A filter entry is written only when both a filter and a filters document
                        // exist; otherwise the item stays without a filter.
                        if (filter != null && filtersDocument != null) {
                            item.FilterElement = filterItemGroup.AppendChild(filtersDocument.CreateElement(itemType, MSBuildNamespace)) as XmlElement;
                            item.FilterElement.SetAttribute("Include", entry.Value.ItemPath);
                            item.FilterElement.AppendChild(filtersDocument.CreateElement("Filter", MSBuildNamespace)).InnerText = filter.Name;
                        }
                    }
                }
                // Only items parsed into the filter can be dropped here. Items added during this
                // pass are never in Items, and they are already marked present.
                if (folder.ContentsReplaced && filter != null) {
                    foreach (XmlItem item in filter.Items.Values) {
                        if (!item.IsPresent) {
                            item.IsRemoved = true;
                        }
                    }
                }
                foreach (KeyValuePair<string, ProjectFolder> subfolder in folder.Subfolders) {
                    XmlFilter subfilter;
                    // A filter already marked deleted is treated as missing, so a folder removed
                    // and added again in one pass gets a fresh filter.
                    if ((filter == null ? filtersByName : filter.Subfilters).TryGetValue(subfolder.Key, out subfilter) && subfilter.IsDeleted) {
                        subfilter = null;
                    }
                    if (subfolder.Value.IsRemoved) {
                        subfilter?.MarkDeleted();
                    } else {
                        // Without a filters document no filter is created, and the subfolder
                        // recurses with a null filter.
                        if (filtersDocument != null && subfilter == null) {
                            string fullName;
                            if (filter == null) {
                                fullName = subfolder.Key;
                            } else {
                                fullName = filter.Name + "\\" + subfolder.Key;
                            }
                            subfilter = new XmlFilter(fullName, filterGroup.AppendChild(filtersDocument.CreateElement("Filter", MSBuildNamespace)) as XmlElement, null);
                            subfilter.Element.SetAttribute("Include", fullName);
                            // The doubled braces in the format string give a braced GUID, matching
                            // the form used for parents created in the constructor.
                            subfilter.Element.AppendChild(filtersDocument.CreateElement("UniqueIdentifier", MSBuildNamespace)).InnerXml = string.Format("{{{0}}}", Guid.NewGuid());
                            allFilters.Add(subfilter);
                            filtersByName[fullName] = subfilter;
                            if (filter != null) {
                                filter.Subfilters[subfolder.Key] = subfilter;
                            }
                        }
                        SyncFolder(subfolder.Value, subfilter);
                    }
                }
            }
        }

        /// <summary>
        /// One filter from the filters document. It holds its child filters by last name segment
        /// and its items by file name, and it records deletion as a mark instead of removing
        /// elements.
        /// </summary>
        private class XmlFilter {
            public readonly XmlElement Element;
            public readonly string Name;
            public readonly List<string> Extensions;
            public bool IsDeleted;
            public Dictionary<string, XmlFilter> Subfilters = new Dictionary<string, XmlFilter>(StringComparer.InvariantCultureIgnoreCase);
            public Dictionary<string, XmlItem> Items = new Dictionary<string, XmlItem>(StringComparer.InvariantCultureIgnoreCase);

            public XmlFilter(string name, XmlElement element, List<string> extensions) {
                Element = element;
                Name = name;
                Extensions = extensions;
            }

            public bool MatchesExtension(string extension) {
                // The extension must equal a whole list entry with case, so a list "cpp;c" matches
                // "cpp" but not "CPP". A null list never matches.
                return (Extensions?.IndexOf(extension) ?? -1) != -1;
            }

            /// <summary>
            /// Marks the whole subtree and all items registered under it. Items that were never
            /// linked to a filter are not affected.
            /// </summary>
            public void MarkDeleted() {
                IsDeleted = true;
                foreach (XmlFilter subfilter in Subfilters.Values) {
                    subfilter.MarkDeleted();
                }
                foreach (XmlItem item in Items.Values) {
                    item.IsRemoved = true;
                }
            }
        }

        /// <summary>
        /// One project item and its optional entry in the filters document. IsPresent means a
        /// pending entry asked for it, and IsRemoved means it is to be dropped.
        /// </summary>
        private class XmlItem {
            public XmlElement FilterElement;
            public bool IsRemoved;
            public bool IsPresent;
            public readonly XmlElement Element;

            public XmlItem(XmlElement element) {
                Element = element;
            }
        }
    }

    private partial class VcprojEditor {
        /// <summary>
        /// Document and parsed filter tree of a vcproj file, where filters and files nest inside a
        /// single Files element.
        /// </summary>
        private string projectPath;
        private readonly XmlDocument document;
        private readonly XmlElement filesElement;
        private readonly VcprojFilter sourcesFilter;
        private readonly VcprojFilter headersFilter;
        private VcprojFilter rootFilter;
        private List<VcprojFilter> allFilters = new List<VcprojFilter>();
        private List<VcprojFile> allFiles = new List<VcprojFile>();

        /// <summary>
        /// Loads the vcproj and parses its Files element into a filter tree. The sources and
        /// headers filters are then picked only among the top-level filters, by exact extension
        /// entry or exact lower-cased name. It throws when the document has no Files element under
        /// its root.
        /// </summary>
        public VcprojEditor(string projectPath) {
            this.projectPath = projectPath;
            document = new XmlDocument();
            document.Load(projectPath);
            filesElement = document.DocumentElement.SelectSingleNode("Files") as XmlElement;
            if (filesElement == null) {
                throw new Exception("Failed to locate the file list node in " + projectPath);
            }
            rootFilter = ParseFilter(filesElement, null);
            Dictionary<string, VcprojFilter>.ValueCollection filters = rootFilter.Subfilters.Values;
            VcprojFilter sources = filters.FirstOrDefault(f => f.MatchesExtension("cpp"));
            if (sources == null) {
                sources = filters.FirstOrDefault(f => f.Name.ToLower() == "source files");
            }
            sourcesFilter = sources;
            VcprojFilter headers = filters.FirstOrDefault(f => f.MatchesExtension("hpp"));
            if (headers == null) {
                headers = filters.FirstOrDefault(f => f.Name.ToLower() == "header files");
            }
            headersFilter = headers;
        }

        /// <summary>
        /// Reads the extension list from the Filter attribute, indexes File children by
        /// RelativePath, and recurses into Filter children that have a Name. The root filter itself
        /// is never added to allFilters.
        /// </summary>
        private VcprojFilter ParseFilter(XmlElement element, string name) {
            string extensionList = element.GetAttribute("Filter");
            List<string> extensions = extensionList?.Split(';').ToList();
            VcprojFilter filter = new VcprojFilter(element, name, extensions);
            foreach (XmlElement fileElement in element.SelectNodes("File")) {
                string relativePath = fileElement.GetAttribute("RelativePath");
                if (!string.IsNullOrEmpty(relativePath)) {
                    // A leading ".\" is dropped from the key, so ".\src\a.c" is stored as
                    // "src\a.c", the same form as a relative FileEntry.RelativePath.
                    string key = relativePath;
                    if (key.StartsWith(".\\")) {
                        key = key.Substring(2);
                    }
                    VcprojFile file = new VcprojFile(fileElement);
                    allFiles.Add(file);
                    filter.Files[key] = file;
                }
            }
            foreach (XmlElement filterElement in element.SelectNodes("Filter")) {
                string subfilterName = filterElement.GetAttribute("Name");
                if (!string.IsNullOrEmpty(subfilterName)) {
                    VcprojFilter subfilter = ParseFilter(filterElement, subfilterName);
                    allFilters.Add(subfilter);
                    filter.Subfilters[subfilterName] = subfilter;
                }
            }
            return filter;
        }

        /// <summary>
        /// Marks files and subfilters of one folder against its vcproj filter and appends new File
        /// and Filter elements directly under that filter's element. Removals are only marked on
        /// the parsed objects here.
        /// </summary>
        private void SyncFolder(ProjectFolder folder, VcprojFilter filter) {
            if (folder == null) {
                return;
            }
            if (folder.IsRemoved) {
                filter.MarkRemoved();
                return;
            }
            foreach (KeyValuePair<string, ProjectFolder.FileEntry> entry in folder.Files) {
                VcprojFile file;
                // Matching is by RelativePath, ignoring case, against the keys whose ".\" was
                // stripped during parsing.
                if (filter.Files.TryGetValue(entry.Value.RelativePath, out file) && !file.IsRemoved) {
                    if (entry.Value.IsRemoved) {
                        file.IsRemoved = true;
                    } else {
                        file.IsPresent = true;
                    }
                } else if (!entry.Value.IsRemoved) {
                    if (file == null) {
                        file = new VcprojFile(filter.Element.AppendChild(document.CreateElement("File")) as XmlElement);
                    }
                    file.IsPresent = true;
                    // The attribute gets IncludePath, so "src\a.c" is written as ".\src\a.c".
                    // After a later parse, that element is keyed as "src\a.c" again.
                    file.Element.SetAttribute("RelativePath", entry.Value.IncludePath);
                    allFiles.Add(file);
                    filter.Files[entry.Value.RelativePath] = file;
                }
            }
            // Every file in the filter that no pending entry marked present is marked removed,
            // including files parsed before this pass.
            if (folder.ContentsReplaced) {
                foreach (VcprojFile file in filter.Files.Values) {
                    if (!file.IsPresent) {
                        file.IsRemoved = true;
                    }
                }
            }
            // Unlike the vcxproj editor, filters live in the same document, so a missing subfilter
            // is always created.
            foreach (KeyValuePair<string, ProjectFolder> subfolder in folder.Subfolders) {
                VcprojFilter subfilter;
                if (filter.Subfilters.TryGetValue(subfolder.Key, out subfilter) && subfilter.IsRemoved) {
                    subfilter = null;
                }
                if (subfolder.Value.IsRemoved) {
                    subfilter?.MarkRemoved();
                } else {
                    if (subfilter == null) {
                        // The new Filter element has a Name but no extension list, so it never
                        // matches by extension.
                        subfilter = new VcprojFilter(filter.Element.AppendChild(document.CreateElement("Filter")) as XmlElement, subfolder.Key, null);
                        subfilter.Element.SetAttribute("Name", subfolder.Key);
                        allFilters.Add(subfilter);
                        filter.Subfilters[subfolder.Key] = subfilter;
                    }
                    SyncFolder(subfolder.Value, subfilter);
                }
            }
        }

        /// <summary>
        /// One Filter element, or the Files element at the root, with its files by relative path
        /// and its child filters by name, both ignoring case.
        /// </summary>
        private class VcprojFilter {
            public XmlElement Element;
            public bool IsRemoved;
            public readonly List<string> Extensions;
            public readonly string Name;

            public bool MatchesExtension(string extension) {
                return (Extensions?.IndexOf(extension) ?? -1) != -1;
            }

            public Dictionary<string, VcprojFilter> Subfilters = new Dictionary<string, VcprojFilter>(StringComparer.InvariantCultureIgnoreCase);
            public Dictionary<string, VcprojFile> Files = new Dictionary<string, VcprojFile>(StringComparer.InvariantCultureIgnoreCase);

            public VcprojFilter(XmlElement element, string name, List<string> extensions) {
                Name = name;
                Element = element;
                Extensions = extensions;
            }

            /// <summary>
            /// Marks the filter, every nested filter and every file under them as removed.
            /// </summary>
            public void MarkRemoved() {
                IsRemoved = true;
                foreach (VcprojFilter subfilter in Subfilters.Values) {
                    subfilter.MarkRemoved();
                }
                foreach (VcprojFile file in Files.Values) {
                    file.IsRemoved = true;
                }
            }
        }

        /// <summary>
        /// One File element. IsPresent means a pending entry asked for it, and IsRemoved means it
        /// is to be dropped.
        /// </summary>
        private class VcprojFile {
            public bool IsRemoved;
            public XmlElement Element;
            internal bool IsPresent;

            public VcprojFile(XmlElement element) {
                Element = element;
            }
        }
    }
}
