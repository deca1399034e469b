/*
 * Drives a completion list for the editor's completion UI. When the query result carries a
 * CommitHandler, the chosen suggestion is committed through it rather than through the base
 * insertion. When the host has no word-extent provider and an enabled custom presenter factory,
 * Init builds suggestions, starts a TypingSession filter and a SuggestionSession, and swaps in a
 * CustomCompletionView, so that base.Init's status call opens the custom popup instead of the
 * standard list. Commits reach OnCommit from the base class, from TypingSession.HandleTypedChar
 * and from CommitHandler.TryCommit, and commitDepth makes any commit that re-enters OnCommit
 * return at once. TextViewEditor gives the sessions read and write access to the view's buffer.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;

using DravidorDevTools.Editor.Navigation;
using DravidorDevTools.Highlighting;
using DravidorDevTools.Editor;

using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using DravidorDevTools.Editor.Coordinates;
using static Microsoft.VisualStudio.VSConstants;
using System.IO.Compression;
using System.Runtime.InteropServices;

class SuggestionCompletionSet : CompletionSet
{

	SuggestionSession activeSession = null;
	readonly CodeWindowSource codeWindowSource;
	PresenterFactory presenterFactory;
	SuggestionDeclarations suggestionDeclarations;
	IVsTextView view;
	bool useWordExtent;
	bool useCustomPresenter;
	int commitDepth;
	bool suggestionCommitted;

	/// <summary>
	/// Moving the Disposed subscription along with the value means only the current session can
	/// clear this property. A replaced session's handler is detached rather than left attached.
	/// </summary>
	public SuggestionSession ActiveSession {
		get => activeSession;
		private set {
			if (activeSession != null) activeSession.Disposed -= OnSessionDisposed;
			activeSession = value;
			if (activeSession != null) activeSession.Disposed += OnSessionDisposed;
		}
	}

	private void OnSessionDisposed(object sender, EventArgs e)
	{
		// The sender check ignores a Disposed event from a session that is no longer the active
		// one.
		if (sender == activeSession) ActiveSession = null;

	}

	public SuggestionCompletionSet(ImageList imgList, CodeWindowSource source) : base(imgList, source)
	{
		codeWindowSource = source;
		presenterFactory = PresenterFactories.ForSource(source);
	}

	public override void Init(IVsTextView view, Declarations declarations, bool completeWord)
	{
		CommitHandler commitHandler = new CommitHandler();
		commitHandler.owner = this;
		suggestionDeclarations = declarations as SuggestionDeclarations;
		// BuildSuggestions may edit the buffer at the caret and shift the declarations'
		// coordinates. It therefore runs before those coordinates are read for the TypingSession
		// below.
		CompletionResultSet suggestions = suggestionDeclarations.BuildSuggestions(view);
		this.view = view;
		// A word-extent provider makes GetInitialExtent ask the view for the word before the
		// caret, and it also rules out the custom presenter.
		useWordExtent = codeWindowSource.CompletionHost.GetWordExtentProvider(view) != null;

		var presenterHost = codeWindowSource.CompletionHost.Language as IPresenterHost;

		CustomPresenterFactory customPresenterFactory = presenterHost?.CustomSuggestionPresenterFactory;

		Declarations = suggestionDeclarations;
		useCustomPresenter = !useWordExtent && customPresenterFactory?.IsEnabled == true;
		if (useCustomPresenter)
		{
			// The TypingSession adds itself to the real view's command-filter chain here and only
			// comes off again when disposed. Disposing it also dismisses this set.
			commitHandler.session = new TypingSession(view, this, suggestionDeclarations?.Coordinates ?? default, suggestions.i);
			SuggestionSession completionSession = new SuggestionSession(suggestions, commitHandler.session);
			presenterHost?.BindSessionParametersToPersistentSettings(completionSession);
			// When completionSession.a returns true, the session ends before any list is shown:
			// the commit is reported complete, the session is disposed, and base.Init is skipped.
			if (completionSession.a(commitHandler.session.textSource, commitHandler.session.StartCoordinates, completeWord, commitHandler.TryCommit))
			{
				OnCommitComplete();
				completionSession.Dispose();
				return;
			}

			// From here on the view field holds the wrapper, so base.Init and later calls such as
			// GetInitialExtent and OnCommit go through it. Its UpdateCompletionStatus opens the
			// custom popup.
			this.view = new CustomCompletionView(view, this, completionSession, customPresenterFactory);
		}

		// The finally step runs whether base.Init succeeds or throws. The wrapper then disposes
		// its session if the popup was never opened, so such a session does not outlive Init.
		try
		{
			// The flag is cleared before each base.Init, so it reflects only a commit made in this
			// run.
			SuggestionCommitted = false;
			base.Init(this.view, declarations, completeWord);
		}
		catch (Exception ex)
		{
			// Exceptions from base.Init are not rethrown. They are passed with a description to
			// suggestions.i.b_2, and a null at either step skips that call.
			suggestions?.i?.b_2(ex, "while trying to initialize completion set");
		}
		finally
		{
			(this.view as CustomCompletionView)?.ReleaseSession();
		}
	}

	public override void Dismiss()
	{
		base.Dismiss();
	}

	private static IVsTextView Unwrap(IVsTextView view)
	{
		// TextInputHandler is given the inner view, so it works on the editor's own view and not
		// the wrapper.
		return (view as CustomCompletionView)?.innerView ?? view;
	}

	public override int OnCommit(string textSoFar, int index, int selected, ushort commitChar, out string completeWord)
	{
		// A commit already in progress that re-enters here gets S_OK and no word, so the commit
		// handler's work is not repeated.
		if (this.commitDepth > 0)
		{
			completeWord = null;
			return S_OK;
		}

		try
		{
			// Commit char 0 always takes this path. CommitHandler.TryCommit passes 0, so its
			// commits skip the IsCommitChar test.
			if (suggestionDeclarations.IsCommitChar(textSoFar, selected, (char)commitChar) || commitChar == 0)
			{
				// global:: names the top-level CommitHandler type, not the nested one below. Any
				// other data.d falls through to base.OnCommit.
				if (suggestionDeclarations.data.d is global::CommitHandler handler)
				{
					// The count is raised before the handler runs and lowered in finally. Any
					// OnCommit call made during a_4_2_2_2_2_2 therefore hits the early return
					// above, and an exception cannot leave the count raised.
					Interlocked.Increment(ref commitDepth);
					try
					{
						CompletionResultSet suggestions = suggestionDeclarations?.Suggestions ?? throw new Exception("Missing suggestion collection");
						var input = new TextInputHandler(codeWindowSource, Unwrap(view), suggestions, new TextViewEditor(view), suggestionDeclarations?.Coordinates ?? default, textSoFar, index, selected != 0, (char)commitChar);
						// On success the input's text becomes the word. With the custom presenter
						// it is returned as null, so TryCommit and HandleTypedChar skip inserting
						// it themselves.
						if (handler.a_4_2_2_2_2_2(input))
						{
							completeWord = input.Text;
							SuggestionCommitted = true;
							if (useCustomPresenter)
								completeWord = null;

							return S_OK;
						}
					}
					finally
					{
						Interlocked.Decrement(ref commitDepth);
					}
				}
			}
		}
		catch (Exception ex)
		{
			// A thrown exception is reported through data.e.b_2 and then handled as an ordinary
			// base commit, the same as a handler that returns false.
			suggestionDeclarations?.data.e?.b_2(ex, "while trying to commit selected suggestion");
		}

		return base.OnCommit(textSoFar, index, selected, commitChar, out completeWord);
	}

	public override int GetInitialExtent(out int line, out int startIdx, out int endIdx)
	{
		if (useWordExtent)
		{
			// A failing caret query throws instead of returning an HRESULT.
			ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out int column));
			TextSpan[] spans = new TextSpan[1];
			int hr = view.GetWordExtent(line, column, (uint)WORDEXTFLAGS.WORDEXT_PREVIOUS, spans);
			// When GetWordExtent returns S_FALSE, the span is not used and the extent is empty at
			// the caret column. For example, a caret at column 7 gives start 7 and end 7, and
			// S_FALSE is passed back.
			if (hr == S_FALSE)
			{
				startIdx = endIdx = column;
				return hr;
			}

			startIdx = spans[0].iStartIndex;
			endIdx = spans[0].iEndIndex;
			return hr;
		}

		return base.GetInitialExtent(out line, out startIdx, out endIdx);
	}

	public bool SuggestionCommitted {
		get => suggestionCommitted; private set => suggestionCommitted = value;
	}

	/// <summary>
	/// The callback that Init hands to the SuggestionSession, binding it to this set and its
	/// TypingSession.
	/// </summary>
	sealed class CommitHandler
	{
		public SuggestionCompletionSet owner;
		public SuggestionCompletionSet.TypingSession session;

		internal bool TryCommit(string text, int index, SourceRange range)
		{
			// Selection 1 and commit char 0 send OnCommit down its commit path. A non-empty word
			// then replaces the given range through the session's editor. Any S_OK result,
			// including one with an empty word, reports success.
			if (this.owner.OnCommit(text, index, 1, 0, out var completion) == S_OK)
			{
				if (!string.IsNullOrEmpty(completion))
					this.session.textSource.ReplaceRange(range, completion);

				return true;
			}

			return false;
		}
	}



	/// <summary>
	/// Stays in the view's command-filter chain while the custom session lives, passing every
	/// command through unchanged. It offers HandleTypedChar for commits triggered by typing and
	/// GetCurrentText for the text typed since StartCoordinates.
	/// </summary>
	private class TypingSession : CompletionSessionBase, IDisposable, IOleCommandTarget
	{
		IOleCommandTarget nextTarget = null;
		readonly IVsTextView view;
		readonly SuggestionCompletionSet owner;
		readonly SourceCoordinates startCoordinates;
		public SourceCoordinates StartCoordinates => startCoordinates;
		public readonly ExtentProvider logger;
		public readonly ISourceEditor textSource;

		int disposed = 0;

		public TypingSession(IVsTextView view, SuggestionCompletionSet set, SourceCoordinates position, ExtentProvider log)
		{
			owner = set;
			this.view = view;
			logger = log;
			startCoordinates = position;
			view.AddCommandFilter(this, out nextTarget);
			textSource = new TextViewEditor(view);
		}

		public bool IsDisposed => disposed != 0;

		public void Dispose()
		{
			// Interlocked.Exchange lets only the first Dispose call, even across threads, unhook
			// the filter and finish the set. OnCommitComplete runs only if a commit happened,
			// while Dismiss runs every time.
			if (Interlocked.Exchange(ref disposed, 1) == 0)
			{
				view.RemoveCommandFilter(this);
				nextTarget = null;
				if (commitDone)
					owner.OnCommitComplete();

				owner.Dismiss();
			}
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			return nextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			return nextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}


		public CommandResult HandleTypedChar(string text, char typedChar, int index, bool nothingSelected, out bool committed)
		{
			var result = default(CommandResult);
			// Backspace (char 8) never commits; it only reports the current commit state.
			if (typedChar != 8)
			{
				// An index of -1, or nothing selected, is passed as selection 0; otherwise
				// selection is 1.
				var commitResult = owner.OnCommit(text, index, index == -1 || nothingSelected ? 0 : 1, typedChar, out string completion);
				var endsSession = CommandResult.c(typedChar);
				// Either a successful commit or CommandResult.c being true for the char ends the
				// session. The set is dismissed before any completion text is inserted through
				// SuggestionText.e.
				if (commitResult == S_OK || endsSession)
				{
					this.commitDone = true;
					owner.Dismiss();
					if (!string.IsNullOrEmpty(completion))
						SuggestionText.e(this.textSource, completion, false);
					result = CommandResult.b(typedChar, !nothingSelected);
				}
			}

			// commitDone is never reset, so once a commit has happened every later call reports
			// committed.
			committed = this.commitDone;
			return result;
		}

		private bool commitDone = false;

		public CapturedText GetCurrentText()
		{
			SourceRange range = default;
			bool changed = default;
			var text = SuggestionText.b(textSource, this.StartCoordinates, ref range, ref changed, logger);
			// The text is read from StartCoordinates through SuggestionText.b. isIdentifier turns
			// false if any character fails CharUtil.b, and empty text counts as an identifier.
			bool isIdentifier = true;
			foreach (var ch in text)
				if (!CharUtil.b(ch))
					isIdentifier = false;

			return new CapturedText(text, range, isIdentifier);
		}
	}


	/// <summary>
	/// Stands in for the real view during base.Init. Every member forwards to innerView except
	/// UpdateCompletionStatus, which opens the custom popup instead of passing the call on.
	/// </summary>
	private class CustomCompletionView : IVsTextView
	{
		public readonly IVsTextView innerView;
		readonly SuggestionCompletionSet owner;
		readonly SuggestionSession session;
		readonly CustomPresenterFactory customPresenterFactory;
		public CustomCompletionView(IVsTextView view, SuggestionCompletionSet set, SuggestionSession session, CustomPresenterFactory presenterFactory)
		{
			owner = set;
			innerView = view;
			this.session = session;
			customPresenterFactory = presenterFactory;
		}

		public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg)
		{
			return innerView.AddCommandFilter(pNewCmdTarg, out ppNextCmdTarg);
		}

		public int CenterColumns(int iLine, int iLeftCol, int cCols)
		{
			return innerView.CenterColumns(iLine, iLeftCol, cCols);
		}

		public int CenterLines(int iTopLine, int cLines)
		{
			return innerView.CenterLines(iTopLine, cLines);
		}

		public int ClearSelection(int fMovetoAnchor)
		{
			return innerView.ClearSelection(fMovetoAnchor);
		}

		public int CloseView()
		{
			return innerView.CloseView();
		}

		public int EnsureSpanVisible(TextSpan span)
		{
			return innerView.EnsureSpanVisible(span);
		}

		public int GetBuffer(out IVsTextLines ppBuffer)
		{
			return innerView.GetBuffer(out ppBuffer);
		}

		public int GetCaretPos(out int piLine, out int piColumn)
		{
			return innerView.GetCaretPos(out piLine, out piColumn);
		}

		public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
		{
			return innerView.GetLineAndColumn(iPos, out piLine, out piIndex);
		}

		public int GetLineHeight(out int piLineHeight)
		{
			return innerView.GetLineHeight(out piLineHeight);
		}

		public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces)
		{
			return innerView.GetNearestPosition(iLine, iCol, out piPos, out piVirtualSpaces);
		}

		public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt)
		{
			return innerView.GetPointOfLineColumn(iLine, iCol, ppt);
		}

		public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnits, out int piVisibleUnits, out int piFirstVisibleUnit)
		{
			return innerView.GetScrollInfo(iBar, out piMinUnit, out piMaxUnits, out piVisibleUnits, out piFirstVisibleUnit);
		}

		public int GetSelectedText(out string pbstrText)
		{
			return innerView.GetSelectedText(out pbstrText);
		}

		public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
		{
			return innerView.GetSelection(out piAnchorLine, out piAnchorCol, out piEndLine, out piEndCol);
		}

		public int GetSelectionDataObject(out Microsoft.VisualStudio.OLE.Interop.IDataObject pIDataObject)
		{
			return innerView.GetSelectionDataObject(out pIDataObject);
		}

		public int GetSelectionSpan(TextSpan[] pSpan)
		{
			return innerView.GetSelectionSpan(pSpan);
		}

		public int GetTextStream(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string ppszText)
		{
			return innerView.GetTextStream(iStartLine, iStartIndex, iEndLine, iEndIndex, out ppszText);
		}

		public IntPtr GetWindowHandle()
		{
			return innerView.GetWindowHandle();
		}

		public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan)
		{
			return innerView.GetWordExtent(iLine, iCol, dwFlags, pSpan);
		}

		public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans)
		{
			return innerView.HighlightMatchingBrace(dwFlags, cSpans, rgBaseSpans);
		}

		public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView)
		{
			return innerView.Initialize(pBuffer, hwndParent, InitFlags, pInitView);
		}

		public int PositionCaretForEditing(int iLine, int cIndentLevels)
		{
			return innerView.PositionCaretForEditing(iLine, cIndentLevels);
		}

		public int RemoveCommandFilter(IOleCommandTarget pCmdTarg)
		{
			return innerView.RemoveCommandFilter(pCmdTarg);
		}

		public int ReplaceTextOnLine(int iLine, int iStartIndex, int iEndIndex, string pszText, int iNewLen)
		{
			return innerView.ReplaceTextOnLine(iLine, iStartIndex, iEndIndex, pszText, iNewLen);
		}

		public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient)
		{
			return innerView.RestrictViewRange(iMinLine, iMaxLine, pClient);
		}

		public int SendExplicitFocus()
		{
			return innerView.SendExplicitFocus();
		}

		public int SetBuffer(IVsTextLines pBuffer)
		{
			return innerView.SetBuffer(pBuffer);
		}

		public int SetCaretPos(int iLine, int iColumn)
		{
			return innerView.SetCaretPos(iLine, iColumn);
		}

		public int SetScrollPosition(int iBar, int iFirstVisibleUnit)
		{
			return innerView.SetScrollPosition(iBar, iFirstVisibleUnit);
		}

		public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol)
		{
			return innerView.SetSelection(iAnchorLine, iAnchorCol, iEndLine, iEndCol);
		}

		public int SetSelectionMode(TextSelMode iSelMode)
		{
			return innerView.SetSelectionMode(iSelMode);
		}

		public int SetTopLine(int iBaseLine)
		{
			return innerView.SetTopLine(iBaseLine);
		}

		public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwAttr)
		{
			return innerView.UpdateTipWindow(pTipWindow, dwAttr);
		}

		public int UpdateViewFrameCaption()
		{
			return innerView.UpdateViewFrameCaption();
		}

		public TextSelMode GetSelectionMode()
		{
			return innerView.GetSelectionMode();
		}

		bool popupShown = false;
		public int UpdateCompletionStatus(IVsCompletionSet completionSetParam, uint dwCompleteWordFlags)
		{
			session.z().c_2("Showing custom completion form", 0);
			// The initial extent sets the position for the token request. The point from
			// GetPointOfLineColumn and the line height are not used further, so those two calls
			// only matter by throwing when the view fails them.
			owner.GetInitialExtent(out int iLine, out int iIndex, out var endIndex);
			ErrorHandler.ThrowOnFailure(innerView.GetPointOfLineColumn(iLine, iIndex, new POINT[1]));
			ErrorHandler.ThrowOnFailure(innerView.GetLineHeight(out int iLineHeight));

			// request is null when the owner has no presenter factory, and it is passed on as
			// null.
			var request = owner.presenterFactory?.GetTokenAt(innerView, new SourceCoordinates(iLine, iIndex));
			customPresenterFactory.ShowCompletionPopupForSession(session, request);
			popupShown = true;
			// Marking the popup shown stops ReleaseSession from disposing the session.
			// ActiveSession then tracks the session until its Disposed event.
			owner.ActiveSession = session;
			return S_OK;
		}

		internal void ReleaseSession()
		{
			// Disposes the session only when UpdateCompletionStatus never ran, for example when
			// base.Init threw before reaching it.
			if (!popupShown)
				session?.Dispose();
		}
	}

	/// <summary>
	/// Reads and edits through one view and the buffer obtained from it at construction. A null
	/// view or a failing GetBuffer throws there.
	/// </summary>
	private class TextViewEditor : ISourceEditor, ISourceNavigator
	{
		private readonly IVsTextLines buffer;
		private readonly IVsTextView view;
		public TextViewEditor(IVsTextView textView)
		{
			view = textView ?? throw new ArgumentNullException(nameof(textView));
			ErrorHandler.ThrowOnFailure(view.GetBuffer(out buffer));
		}

		/// <summary>
		/// The getter ignores the caret query's HRESULT; the setter throws on failure.
		/// </summary>
		public SourceCoordinates CaretCoordinates { get { view.GetCaretPos(out int line, out int column); return new SourceCoordinates(line, column); } set => ErrorHandler.ThrowOnFailure(view.SetCaretPos(value.Line, value.CharOffset)); }

		public string GetTextInRange(SourceRange range, bool produceUserReadableVersion = true)
		{
			return SpanConverter.GetRangeContents(buffer, range, produceUserReadableVersion);
		}

		public void ReplaceRange(SourceRange range, string text)
		{
			// A one-line range is replaced in place by length: start offset 4 and end offset 9
			// replace 5 characters. Null text is sent as an empty string of length 0. Ranges
			// spanning several lines go through SpanConverter.
			if (range.InclusiveStart.Line == range.ExclusiveEnd.Line)
			{
				ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, text ?? "", text?.Length ?? 0));
			}
			else
				SpanConverter.ReplaceRange(this.buffer, range.InclusiveStart, range.ExclusiveEnd, text);
		}

		public int LineCount { get { ErrorHandler.ThrowOnFailure(buffer.GetLineCount(out int count)); return count; } }

		public int GetLineLength(int line) { ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(line, out int length)); return length; }

		// The view has no tokenizer of its own: the token at a position is empty.
		public TokenSpan GetTokenInfo(SourceCoordinates coords) => new TokenSpan(0, coords.CharOffset, coords.CharOffset);
	}
}
