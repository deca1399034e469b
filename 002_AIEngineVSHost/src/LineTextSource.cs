/*
 * Exposes one editor text buffer as a text source: the whole text comes from the host on first
 * request and is kept, while line offsets and range contents are read straight from the buffer.
 */
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

internal class LineTextSource : TextSourceBase
{
	private IVsTextLines buffer;

	private CompletionHost host;

	private string cachedText;

	public object Tag => buffer;

	public int Length => GetText().Length;

	public LineTextSource(CompletionHost host, IVsTextLines textLines)
	{
		this.host = host;
		buffer = textLines;
	}

	public string GetText()
	{
		// The first call asks the host for the buffer text, and later calls, including Length,
		// return the stored string.
		return cachedText ?? (cachedText = host.GetBufferText(buffer));
	}

	public int GetOffset(int line)
	{
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetPositionOfLine(line, out int position));
		return position;
	}

	public string GetTextInRange(DravidorDevTools.Editor.Coordinates.SourceRange range)
	{
		return DravidorDevTools.Editor.Coordinates.SpanConverter.GetRangeContents(buffer, range, false);
	}
}
