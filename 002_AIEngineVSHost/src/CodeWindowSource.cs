using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor.Coordinates;

/// <summary>
/// The framework's Source of one C/C++ buffer: it owns the colourizer, answers the completion and
/// parameter-info requests of the views and keeps the snippet action that waits for a command.
/// </summary>
partial class CodeWindowSource : Source
{
	readonly SourceFile file;

	/// <summary>
	/// A snippet action waiting for the next command; a field, as the view filter takes it with
	/// Interlocked.Exchange.
	/// </summary>
	public SnippetViewFilter.ExpansionAction PendingAction;

	public CodeWindowSource(CompletionHost host, IVsTextLines lines, BackgroundTokenizer colorizer, CommentInfo comments, SourceFile file)
		: base(host, lines, colorizer)
	{
		CompletionHost = host;
		this.file = file;
		CommentInfo commentInfo = GetCommentFormat();
		commentInfo.BlockStart = comments.BlockStart;
		commentInfo.BlockEnd = comments.BlockEnd;
		commentInfo.LineStart = comments.LineStart;
		commentInfo.UseLineComments = comments.UseLineComments;
		this.comments = commentInfo;
	}

	readonly CommentInfo comments;

	public CompletionHost CompletionHost { get; }

	public SourceFile File => file;

	public event EventHandler Destroyed;

	public override CommentInfo GetCommentFormat() => comments.LineStart == null && comments.BlockStart == null ? base.GetCommentFormat() : comments;

	public override CompletionSet CreateCompletionSet() => new SuggestionCompletionSet(LanguageService.GetImageList(), this);

	public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
	{
		// Typing is followed by the source file's own completion and tip logic (through the
		// command filter), so the framework's token-trigger logic is left out.
	}

	/// <summary>The editor of the last active view of this buffer, for the language extension's reads.</summary>
	public SourceView GetTextReader(IVsTextView view)
	{
		view = view ?? CompletionHost.LastActiveTextView;
		return view == null ? new TextViewEditor(CompletionHost, GetTextLines(), null, this) : file.Editors.EditorFor(view);
	}

	public void ApplyEdit(EditRequest edit)
	{
		file.Extension?.ApplyEdit(GetTextReader(null), null, null);
	}

	/// <summary>The colourizer's state at the start of a line.</summary>
	public int GetLineState(int line)
	{
		if (GetTextLines() is IVsTextColorState colorState && ErrorHandler.Succeeded(colorState.GetColorStateAtStartOfLine(line, out int state)))
			return state;
		return 0;
	}

	public string GetNewLine(int line)
	{
		if (ErrorHandler.Failed(GetTextLines().GetLengthOfLine(line, out int length)) ||
			ErrorHandler.Failed(GetTextLines().GetLineText(line, length, line + 1, 0, out string newLine)) || string.IsNullOrEmpty(newLine))
			return null;
		return newLine;
	}

	public void InsertCodeSnippet(string snippet, SourceRange where)
	{
		SpanConverter.ReplaceRange(GetTextLines(), where.InclusiveStart, where.ExclusiveEnd, snippet);
	}

	public static void SetSelection(IVsTextView view, SourceRange range)
	{
		ErrorHandler.ThrowOnFailure(view.SetSelection(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset));
	}

	/// <summary>The views of this buffer, as the language service last saw them.</summary>
	public ViewList ViewTracker => new ViewList(this);

	public class ViewList
	{
		readonly CodeWindowSource source;

		public ViewList(CodeWindowSource source) => this.source = source;

		public ActiveView GetActiveView()
		{
			var view = source.CompletionHost.LastActiveTextView;
			var filter = view == null ? null : source.file.Editors.ContextFor(view);
			return filter == null ? null : new ActiveView { Filter = filter };
		}
	}

	public class ActiveView
	{
		public SnippetViewFilter Filter;
	}

	/// <summary>The view filters' command tracker: the command being executed and what it queued.</summary>
	public readonly CommandDispatch Commands = new CommandDispatch();

	/// <summary>True when data tips are off for this buffer.</summary>
	public bool DataTipsDisabled;

	/// <summary>The last go-to command of a view.</summary>
	public VSConstants.VSStd97CmdID LastGotoCommand;

	/// <summary>True when complete-word bypasses the framework's handler.</summary>
	public bool BypassCompleteWord;

	/// <summary>The go-to-definition and find-references handler, when the code engine gives one.</summary>
	public GotoHandler Goto;

	/// <summary>The line changes of the last edit of the buffer.</summary>
	public TextLineChange[] LastLineChanges;

	public override void OnChangeLineText(TextLineChange[] lineChange, int last)
	{
		LastLineChanges = lineChange;
		base.OnChangeLineText(lineChange, last);
	}

	/// <summary>Smart indentation of the caret line; false leaves it to the editor.</summary>
	public bool IndentCaretLine(IVsTextView view) => false;

	/// <summary>Collapses the buffer to its definitions; plain buffers have no outline to collapse.</summary>
	public void CollapseToDefinitions()
	{
	}

	public class GotoHandler
	{
		public virtual void Execute(bool findAllReferences)
		{
		}
	}

	public override void Dispose()
	{
		try
		{
			base.Dispose();
		}
		finally
		{
			Destroyed?.Invoke(this, EventArgs.Empty);
		}
	}
}
