using System;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The framework's colourizer of one C/C++ buffer, over the source file's line scanner; when it is
/// released it tells the source file, which then creates a new one on the next request.
/// </summary>
class BackgroundTokenizer : Colorizer, IDisposable
{
	readonly Action<BackgroundTokenizer> released;

	public readonly SourceFile File;

	public readonly TokenLineScanner LineScanner;

	public BackgroundTokenizer(CompletionHost host, IVsTextLines lines, TokenLineScanner scanner, Action<BackgroundTokenizer> released, SourceFile file, bool keepStateOnRelease)
		: base(host, lines, scanner)
	{
		this.released = released;
		File = file;
		LineScanner = scanner;
	}

	public override void CloseColorizer()
	{
		LineScanner.Dispose();
		base.CloseColorizer();
		released?.Invoke(this);
	}
}
