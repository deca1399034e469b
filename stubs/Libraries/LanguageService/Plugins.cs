// Stands in for the plug-in contracts of the code-sense settings (VisualGDB.Interfaces.Plugins).
namespace VisualGDB.Interfaces.Plugins
{
    public partial class CodeSenseProfile
    {
    }

    public partial class CodeSenseContext
    {
    }

    public partial class CodeSenseHost
    {
    }
}
