// Stands in for the debugger back end's project contracts (VisualGDB).
namespace VisualGDB
{
    public partial interface IdeProjectInfo
    {
    }

    public partial interface ProjectModel
    {
    }

    public partial interface IVCProject
    {
    }

    public partial class ParseSession
    {
    }
}
