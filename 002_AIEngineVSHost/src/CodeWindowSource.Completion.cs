/// <summary>What the modern editor's completion (CompletionSource) keeps on the source.</summary>
partial class CodeWindowSource
{
	/// <summary>The completion session open on this source, if any.</summary>
	public class SessionHolder
	{
	}

	public SessionHolder SessionInfo;

	public bool SuggestMembers => this.LanguageService.Preferences.AutoListMembers;

	/// <summary>The compiler options of the file; this package has none per file.</summary>
	public object TargetOptions => null;

	/// <summary>The text of the line before the column.</summary>
	public string GetCompletionContext(int line, int col, bool isMacro) => GetLine(line).Substring(0, col);
}

public partial class CompletionHost
{
	/// <summary>The image cache of the modern editor's completion list, made by the first CompletionSource.</summary>
	public object ImageManager;
}
