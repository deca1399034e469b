using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;

/// <summary>
/// The project tracker's view of one IDE project: its path (g), its automation object (a()) and
/// the C/C++ project that the resolver makes of it (f()).
/// </summary>
class j93
{
    readonly IProjectResolver resolver;
    readonly EnvDTE.Project project;

    public j93(IProjectResolver resolver, IVsSolution solution, EnvDTE.Project project)
    {
        this.resolver = resolver;
        this.project = project;
        g = project.FullName;
    }

    public readonly string g;

    public EnvDTE.Project a() => project;

    public IVCProject f() => resolver.ResolveProject(project.DTE.Solution, project);
}
