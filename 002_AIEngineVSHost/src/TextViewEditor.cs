/*
 * An editor for one text view, built on TextLinesEditor's buffer operations and adding caret,
 * selection, focus state and undo grouping. When it is built from a SnippetViewFilter, it takes
 * the filter's source as its parser and relays the filter's PreCommand as TextChanged. CaretMoved
 * fires when the caret is set, or when RaiseCaretMoved finds the position changed since its last
 * check, and such a move drops a pending PreExec snippet action. BeginCompoundAction groups edits
 * into one undo unit, and GetCompoundActions returns a shared scope only while SetCompoundDepth
 * enters outnumber leaves.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using DravidorDevTools.Editor.Coordinates;
using CppProjectEngine.Interfaces;

class TextViewEditor : TextLinesEditor, ISourceFileEditorWithSnippets, SourceView, ISourceEditor, ISourceNavigator, IPositionMapper, ISourceRangeProvider, ISourceTextAccess, ISelectionProvider, ITextSource, IOpenedSourceFileEditor, IFormattingScopeProvider
{
	public readonly IVsTextView textView;
	bool m_IsTemporary;
	int m_compoundDepth;
	CompoundActionHolder m_formatterScope;

	public event Action<SourceCoordinates> CaretMoved;

	public event EventHandler<AccessChangedEventArgs> SelectionChanged;

	public event EventHandler<CommandEventArgs> TextChanged;

	/// <summary>
	/// Starts at (-1,-1) and is reset to Invalid while nobody listens, so the first check after a
	/// listener subscribes reports the caret.
	/// </summary>
	SourceCoordinates m_CaretPos = new SourceCoordinates(-1, -1);

	public TextViewEditor(CompletionHost completionHost, IVsTextLines lines, IVsTextView view, CodeWindowSource source) : base(completionHost, lines, source)
	{
		textView = view;
	}

	public TextViewEditor(SnippetViewFilter filter) : this(filter.EditorSource.CompletionHost, filter.EditorSource.GetTextLines(), filter.TextView, filter.EditorSource)
	{
		filter.PreCommand += ForwardPreCommand;
	}

	public SourceCoordinates CaretCoordinates
	{
		get
		{
			if (textView == null)
				return SourceCoordinates.Invalid;

			textView.GetCaretPos(out int line, out int col);
			return new SourceCoordinates(line, col);
		}
		set
		{
			// With no view, the setter leaves the view alone but still raises CaretMoved.
			ErrorHandler.ThrowOnFailure(textView?.SetCaretPos(value.Line, value.CharOffset) ?? VSConstants.S_OK);
			CaretMoved?.Invoke(value);
		}
	}

	public SourceRange Selection
	{
		get
		{
			if (textView == null)
				return SourceRange.Invalid;

			var arr = new TextSpan[1];
			ErrorHandler.ThrowOnFailure(textView.GetSelectionSpan(arr));
			return new SourceRange(new SourceCoordinates(arr[0].iStartLine, arr[0].iStartIndex), new SourceCoordinates(arr[0].iEndLine, arr[0].iEndIndex));
		}
		set
		{
			if (textView != null)
				CodeWindowSource.SetSelection(textView, value);
		}
	}

	public void InsertCodeSnippet(string snippet, SourceRange where)
	{
		parser?.InsertCodeSnippet(snippet, where);
	}

	public override void ReplaceRange(SourceRange range, string newValue)
	{
		// Single-line edits go through the view, with length end minus start, so columns 4 to 9
		// replace 5 characters. Multi-line ranges, or an editor with no view, use the buffer path.
		if (range.InclusiveStart.Line == range.ExclusiveEnd.Line && textView != null)
		{
			ErrorHandler.ThrowOnFailure(textView.ReplaceTextOnLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, newValue ?? "", newValue?.Length ?? 0));
		}
		else
			base.ReplaceRange(range, newValue);
	}

	public void RaiseCaretMoved()
	{
		try
		{
			if (CaretMoved == null)
			{
				m_CaretPos = SourceCoordinates.Invalid;
				return;
			}

			var pos = new SourceCoordinates();
			if (textView == null || !ErrorHandler.Succeeded(textView.GetCaretPos(out pos.Line, out pos.CharOffset)))
				return;

			if (pos != m_CaretPos)
			{
				m_CaretPos = pos;
				CaretMoved?.Invoke(pos);
				// A caret move cancels a snippet action waiting for PreExec.
				if (parser?.PendingAction?.Timing == SnippetViewFilter.ExpansionTiming.PreExec)
					parser.PendingAction = null;
			}
		}
		catch (Exception ex)
		{
			parser?.CompletionHost?.Language?.DebugLogger?.LogException(ex, "while trying to process caret move", LogSeverity.Error);
		}
	}

	internal void OnAccessChanged(ViewEventKind changes)
	{
		// Temporary only when exactly that kind is reported; any other kind clears it.
		m_IsTemporary = changes == ViewEventKind.Temporary;
		SelectionChanged?.Invoke(this, new AccessChangedEventArgs(changes));
	}

	public FocusState AccessState
	{
		get
		{
			if (m_IsTemporary)
				return FocusState.Temporary;
			// Compares buffers, so any view on the active document reports ActiveDocument.
			if (languageService.Documents.ActiveDocument.TextLines == textLines)
				return FocusState.ActiveDocument;

			return FocusState.Regular;
		}
	}

	public IDisposable BeginCompoundAction(string actionName = null)
	{
		// Returns null when the buffer has no undo grouping, which a using statement accepts.
		if (textLines is IVsCompoundAction compAction)
			return new CompoundActionScope(compAction, actionName ?? "Reformat code");
		else
			return null;
	}

	public void SetCompoundDepth(bool enter)
	{
		if (enter)
			m_compoundDepth++;
		else
			m_compoundDepth--;
	}

	public IFormattingScope GetCompoundActions()
	{
		if (m_compoundDepth == 0)
			return null;
		// The holder is created on first use at a depth above zero and reused after that.
		return m_formatterScope ?? (m_formatterScope = new CompoundActionHolder());
	}

	public SourceCoordinates GetCaret()
	{
		return CaretCoordinates;
	}

	private void ForwardPreCommand(object sender, CommandEventArgs e)
	{
		TextChanged?.Invoke(sender, e);
	}

	private class CompoundActionScope : IDisposable
	{
		private readonly IVsCompoundAction m_action;

		public CompoundActionScope(IVsCompoundAction action, string name)
		{
			m_action = action;
			m_action.OpenCompoundAction(name);
		}

		public void Dispose()
		{
			m_action.CloseCompoundAction();
		}
	}

	private class CompoundActionHolder : DisposableScope, IFormattingScope
	{
	}
}
