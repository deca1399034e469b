using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;

/// <summary>
/// The project tracker's view of one IDE project: its path, its automation object and
/// the C/C++ project that the resolver makes of it.
/// </summary>
class ProjectHelper
{
    readonly IProjectResolver resolver;
    readonly EnvDTE.Project project;

    public ProjectHelper(IProjectResolver resolver, IVsSolution solution, EnvDTE.Project project)
    {
        this.resolver = resolver;
        this.project = project;
        FullPath = project.FullName;
    }

    public readonly string FullPath;

    public EnvDTE.Project GetProject() => project;

    public IVCProject ResolveProject() => resolver.ResolveProject(project.DTE.Solution, project);
}
