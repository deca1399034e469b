// Stands in for the project system's code-map model (Dravidor.ProjectSystems.CodeModel.Reconstructed).
namespace Dravidor.ProjectSystems.CodeModel.Reconstructed
{
    public partial class CodeMapNode
    {
    }

    public partial class CodeMapSymbol
    {
    }
}
