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

    /// <summary>The images of the completion list.</summary>
    public partial interface ILanguageServiceImageList
    {
        int GetIndexOfKnownImage(Dravidor.Core.Tools.ImageKey key);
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
