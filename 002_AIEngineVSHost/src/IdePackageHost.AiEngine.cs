/// <summary>The AI engine host's members of the package host.</summary>
internal partial class IdePackageHost
{
	/// <summary>The engine whose chat window the C/C++ editor's Insert key opens; null when the engine failed to start.</summary>
	internal AiEngine ChatHost => CodingEngine;
}
