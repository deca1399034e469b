// Stand-in for the GUI library's popup and core services (PopupServices): the project list and the message queue that the project files use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public static partial class PopupServices
{
    /// <summary>Tells listeners that a project was loaded, changed or closed.</summary>
    public static ProjectChangeEvents x { get; } = new ProjectChangeEvents();

    /// <summary>The UI thread's message queue.</summary>
    public static MessageQueue c4 { get; } = new MessageQueue();

    /// <summary>Runs an action on the main thread, after what it is doing now.</summary>
    public static void z3(Action action) => c4.c(action);

    /// <summary>The full path of the package's assembly; the templates are in the folder that holds it.</summary>
    public static string GetPackageDirectory() => typeof(PopupServices).Assembly.Location;

    public static PackageHelperService PackageHelper { get; } = new PackageHelperService();
}

public static partial class PopupServices
{
    /// <summary>What p2.i1() gives: the project manager, which also opens the settings editor.</summary>
    public partial class SettingsEditorLauncher
    {
        private readonly SolutionProjects m_Solution = new SolutionProjects();

        /// <summary>The projects of the open solution.</summary>
        public SolutionProjects m3() => m_Solution;

        /// <summary>The loaded project whose file is <paramref name="projectPath"/>, or null.</summary>
        public q11 c2_2(string projectPath) => m_Solution.a_2(true).FirstOrDefault(p => string.Equals(p.z(), projectPath, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The projects that the IDE has loaded; the IDE (or a test playing it) adds and removes them.</summary>
public partial class SolutionProjects
{
    private readonly List<q11> m_Projects = new List<q11>();

    public void Add(q11 project)
    {
        lock (m_Projects)
            m_Projects.Add(project);
        PopupServices.x.Raise(project.z());
    }

    public void Remove(q11 project)
    {
        lock (m_Projects)
            m_Projects.Remove(project);
        PopupServices.x.Raise(project.z());
    }

    /// <summary>The loaded projects (a copy).</summary>
    public IEnumerable<q11> a_2(bool loadedOnly)
    {
        lock (m_Projects)
            return m_Projects.ToArray();
    }
}

public partial class ProjectChangeEvents
{
    private event Action<string> m_Changed;

    /// <summary>Subscribes to the changes; the argument is the project's path.</summary>
    public void e(Action<string> handler) => m_Changed += handler;

    public void Raise(string projectPath) => m_Changed?.Invoke(projectPath);
}

/// <summary>Runs posted actions on the context of the thread that posts them, or on the thread pool where there is none.</summary>
public partial class MessageQueue
{
    /// <summary>Posts an action.</summary>
    public void c(Action action)
    {
        var context = SynchronizationContext.Current;
        if (context != null)
            context.Post(_ => action(), null);
        else
            ThreadPool.QueueUserWorkItem(_ => action());
    }
}

public partial class PackageHelperService
{
    /// <summary>The IDE's major version, as in the template names (vs17.vcxproj).</summary>
    public string GetVSVersion() => "17";
}

