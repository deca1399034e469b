// Stands in for the C/C++ code engine's contracts (CppProjectEngine.Interfaces).
namespace CppProjectEngine.Interfaces
{
    public partial interface IFileEncodingManager
    {
    }

    public partial class SemanticModel
    {
    }

    public partial class CompletionRequestInfo
    {
    }

    public partial class CompletionSessionData
    {
    }

    public partial interface ILanguageServiceImageList
    {
    }

    public partial class CompilerFlagChunkForCodeSense
    {
    }

    public partial class MacroDefinition
    {
    }

    public partial class PerProjectCodeSenseSettings
    {
    }
}
