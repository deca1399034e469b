/*
 * Adapts a completion query result to the Declarations list that the completion UI reads by index.
 * Names, glyphs, display text, descriptions and best matches come from a CompletionResultSet,
 * built on first read or by an explicit BuildSuggestions call. BuildSuggestions may first apply
 * the result's text replacement at the caret and shift Coordinates. Commit-character tests defer
 * to data.d when it is present.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;

class SuggestionDeclarations : Declarations
{
	CompletionHost host;
	public readonly CompletionQueryResult data;
	private CompletionResultSet suggestions = null;
	SourceCoordinates coordinates = default;

	public SourceCoordinates Coordinates => coordinates;

	/// <summary>
	/// On first read the set is built with no view, so on this path the replacement step cannot
	/// edit the buffer.
	/// </summary>
	public CompletionResultSet Suggestions {
		get {
			if (suggestions == null)
				BuildSuggestions(null);
			return suggestions;
		}
	}

	public SuggestionDeclarations(CompletionHost host,
			 CompletionQueryResult data)
	{
		this.host = host;
		this.data = data;
		this.coordinates = data.c;
	}

	public override int GetCount()
	{
		// The count comes from data.f directly rather than from the built set. It is 0 when data.f
		// or its u() result is null.
		return this.data.f?.u()?.Length ?? default;
	}

	public override string GetName(int index)
	{
		return this.Suggestions.j().TryGet(index)?.f_2();
	}

	public override int GetGlyph(int index)
	{
		return this.host.LanguageServiceImageList.GetIndexOfKnownImage(this.Suggestions.j().TryGet(index)?.g_2() ?? default);
	}

	public override string GetDisplayText(int index)
	{
		return this.Suggestions.j().TryGet(index)?.a_2();
	}

	public override string GetDescription(int index)
	{
		ISuggestionSource source = this.Suggestions.f(index, DescriptionKind.Full);
		string text = ((source != null) ? source.j() : null);
		// An empty description yields null. Otherwise k() and o() follow after a blank line when
		// either is non-null.
		if (text.IsNullOrEmpty())
		{
			return null;
		}
		if (source.k() != null || source.o() != null)
		{
			text = text + "\r\n\r\n" + source.k() + source.o();
		}
		return text;
	}

	public override void GetBestMatch(string text, out int longestMatch, out bool sufficientMatch)
	{
		var mode = CompletionResultSet.m.d;
		var match = this.Suggestions.e(text, mode);
		longestMatch = match.a.c;
		sufficientMatch = match.e;
	}

	public override void Dispose()
	{
		base.Dispose();
	}

	public override bool IsCommitChar(string text, int line, char c)
	{
		// Falls back to the base rule only when data.d is null.
		return this.data.d?.d_2(text, line, c) ?? base.IsCommitChar(text, line, c);
	}
	public CompletionResultSet BuildSuggestions(IVsTextView view = null)
	{
		if (this.data.f != null)
		{
			TextReplacement autoComplete = this.data.a;
			// Coordinates move only when the replacement was actually written at the caret.
			if (autoComplete.f() && TryApplyReplacement(view, autoComplete))
			{
				autoComplete.g(ref coordinates);
			}
			suggestions = new CompletionResultSet(this.data);
		}
		else
		{
			// Without data.f the set wraps an empty symbol list.
			suggestions = new CompletionResultSet(new SuggestionList(new CompletionSymbol[0]), null, null);
		}

		return this.suggestions;
	}

	private static bool TryApplyReplacement(IVsTextView view, TextReplacement autoComplete)
	{
		if (autoComplete.f())
		{
			// Any exception, including the one that a null view raises, is swallowed and reported
			// as false.
			try
			{
				int line, column;
				// Column 0 has no character before the caret to check, so nothing is replaced.
				if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)) || column < 1)
					return false;

				// Exactly the one character left of the caret must equal autoComplete.a. For
				// example, a caret at column 5 reads from column 4 to column 5.
				if (ErrorHandler.Failed(view.GetTextStream(line, (column - 1), line, column, out string textBeforeCaret))
					|| textBeforeCaret != autoComplete.a)
					return false;

				// That one character is replaced by autoComplete.d, with 2 passed as the new text
				// length.
				if (ErrorHandler.Failed(view.ReplaceTextOnLine(line, (column - 1), 1, autoComplete.d, 2)))
					return false;

				return true;
			}
			catch
			{
			}
		}

		return false;
	}
}
