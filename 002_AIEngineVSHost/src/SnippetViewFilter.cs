/*
 * Routes editor commands for one text view to a language extension, the snippet machinery and
 * project build targets, and falls back to the base ViewFilter when none of them handles the
 * command. Status queries go through QueryCommandStatus, and execution goes through HandlePreExec,
 * ExecCommand and HandlePostExec in that order. The pre and post steps can fire an ExpansionAction
 * left in the shared CodeWindowSource.PendingAction. That action creates an ExpansionSession,
 * which becomes the filter's single active snippet session. ExpansionSession answers the editor's
 * snippet callbacks, re-inserts text captured for Surround With, and formats the inserted text.
 * The filter registers itself with the file's editor list when constructed and unregisters on
 * Close, which also ends any live snippet session.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MSXML;
using Dravidor.LanguageServices.Interfaces;
using DravidorDevTools.BaseTypes;
using DravidorDevTools.DataStructures;
using DravidorDevTools.Editor.Coordinates;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Command filter attached to a single IVsTextView; several filters can share one EditorSource when
/// a file has several views.
/// </summary>
internal class SnippetViewFilter : ViewFilter
{
	#region static
	/// <summary>
	/// Command group that, together with FunctionListCommandId, opens the function finder.
	/// </summary>
	static readonly Guid FunctionListCommandSet = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
	/// <summary>
	/// Command group whose command 1 is handled like PasteNextTBXCBItem in HandlePreExec.
	/// </summary>
	static readonly Guid PopupCommandSet = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");
	/// <summary>
	/// Reads the caret line and column, asks the view for the client-area pixel point of that
	/// position, then converts it to screen coordinates through the view's window handle. A failed
	/// HRESULT from either view call is thrown as an exception.
	/// </summary>
	public static Point GetCaretScreenPoint(IVsTextView textView)
	{
		ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out int line, out int column));
		var pt = new POINT[1];
		ErrorHandler.ThrowOnFailure(textView.GetPointOfLineColumn(line, column, pt));
		IntPtr hwnd = textView.GetWindowHandle();

		var coord = new Point(pt[0].x, pt[0].y);
		ClientToScreen(hwnd, ref coord);
		return coord;
	}

	/// <summary>
	/// Win32 conversion from client to screen coordinates; it rewrites the point in place.
	/// </summary>
	[DllImport("user32.dll")]
	public static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

	#endregion

	#region Fields

	/// <summary>
	/// Source shared by every view of the file; the constructor throws unless the manager's source
	/// is a CodeWindowSource.
	/// </summary>
	public readonly CodeWindowSource EditorSource;
	/// <summary>
	/// The single snippet session of this filter. Snippet commands and ExpansionAction.Activate
	/// dispose it before replacing it, and Close releases it.
	/// </summary>
	private ExpansionSession activeSession;
	/// <summary>
	/// When true, typing a brace or parenthesis over a non-empty selection wraps or unwraps the
	/// selection instead of replacing it.
	/// </summary>
	bool wrapSelectionWithBraces;
	/// <summary>
	/// Receives focus, close and caret notifications, and is put into compound depth for the length
	/// of each undo or redo.
	/// </summary>
	public readonly TextViewEditor viewState;
	/// <summary>
	/// Command id paired with FunctionListCommandSet.
	/// </summary>
	private const int FunctionListCommandId = 22036;
	/// <summary>
	/// Set once QueryCommandStatus has seen the FunctionListCommandSet command. After that, the
	/// ViewCommandId alias of the function list reports 0 unless the completion host says the list
	/// was opened by command.
	/// </summary>
	private bool functionListQueried;
	const int EnabledAndSupported = 3;
	/// <summary>
	/// Cached by the ExpansionManager property after the first successful lookup.
	/// </summary>
	private IVsExpansionManager expansionManager;

	#endregion Fields
	#region Constructors

	/// <summary>
	/// The cast must succeed before registration. Registration puts this filter into the file's
	/// editor list, where GetViewEditor and EditorFor(view) later look it up.
	/// </summary>
	public SnippetViewFilter(CodeWindowManager manager, IVsTextView view, bool wrapSelection) : base(manager, view)
	{
		wrapSelectionWithBraces = wrapSelection;
		EditorSource = manager.Source as CodeWindowSource ?? throw new InvalidOperationException("Incompatible source object");
		EditorSource.File.Editors.Register(this);
		viewState = new TextViewEditor(this);
	}

	#endregion Constructors

	#region Delegates and Events

	/// <summary>
	/// Raised only for F1Help in HandlePreExec; a handler that sets Handled stops the default help
	/// action.
	/// </summary>
	public event EventHandler<CommandEventArgs> PreCommand;

	#endregion Delegates and Events

	#region Methods

	/// <summary>
	/// Reformat is always offered for this view.
	/// </summary>
	public override bool CanReformat() => true;

	/// <summary>
	/// Order of teardown: view state first, then unregistration, then the completion host, then the
	/// base close, and finally the live snippet session is released.
	/// </summary>
	public override void Close()
	{
		viewState.OnAccessChanged(ViewEventKind.FileClosed);
		EditorSource.File.Editors.Unregister(this);
		EditorSource.CompletionHost?.OnViewEvent(this, ViewEventKind.FileClosed);
		base.Close();
		DravidorDevTools.Documents.DisposeUtils.Release(ref activeSession);
	}

	/// <summary>
	/// Has four outcomes. While debugging, if this class's GetWordExtent resolves an expression at
	/// the span start, it returns TIP_S_NODEFAULTTIP with empty text. If data tips are disabled, it
	/// returns E_FAIL. If the language cancels the QuickInfo parse, it returns E_ABORT with null
	/// text. Otherwise the base implementation decides.
	/// </summary>
	public override int GetDataTipText(TextSpan[] span, out string text)
	{
		// GetWordExtent writes the expression range into span[0], so a caller that passes the span
		// sees it widened.
		if (EditorSource.CompletionHost.IsDebugging && span != null && span.Length >= 1 && ErrorHandler.Succeeded(GetWordExtent(span[0].iStartLine, span[0].iStartIndex, (uint)WORDEXTFLAGS.WORDEXT_FINDEXPRESSION, span)))
		{
			text = "";
			return (int)TipSuccesses2.TIP_S_NODEFAULTTIP;
		}
		if (EditorSource.DataTipsDisabled)
		{
			text = "";
			return VSConstants.E_FAIL;
		}
		var completionHost = EditorSource.CompletionHost;
		if (completionHost != null && completionHost.Language.ShouldCancelParse(ParseReasonWrapper.QuickInfo))
		{
			text = null;
			return VSConstants.E_ABORT;
		}
		return base.GetDataTipText(span, out text);
	}

	/// <summary>
	/// Records the command on the shared source before the base handles it, so later code can read
	/// which goto was last requested.
	/// </summary>
	public override void HandleGoto(VSConstants.VSStd97CmdID command)
	{
		EditorSource.LastGotoCommand = command;
		if (EditorSource.CompletionHost != null)
			EditorSource.CompletionHost.Language.DebugLogger.LogMessage("GoTo request: " + command.ToString(), LogLevel.Trace);
		base.HandleGoto(command);
	}

	/// <summary>
	/// Returning true marks the command as handled and stops default processing. The checks run in
	/// a fixed order: snippet session handling first, then pending actions, paste and help hooks,
	/// typed-character hooks, and finally the base filter.
	/// </summary>
	public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
	{
		if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD)
			EditorSource.CompletionHost.Language.DebugLogger.LogMessage("Completion start", LogLevel.Info);
		// Collects the extension's veto from every OnTypeChar call; it is checked only after all
		// character hooks have run.
		var noDefaultAction = false;
		var languageservice = EditorSource.File.Extension;
		if (guidCmdGroup == VSConstants.VSStd2K)
		{
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
			{
				// Enter inside a live snippet ends the expansion without leaving the caret and is
				// consumed; only when no expansion is live does the extension see the newline.
				if (activeSession != null && activeSession.TryCancelExpansion())
					return true;
				languageservice?.OnTypeChar(GetViewEditor(), '\n', ref noDefaultAction);
			}
			else if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB)
			{
				// The extension sees the Tab even when a snippet session then consumes it for
				// field navigation.
				languageservice?.OnTypeChar(GetViewEditor(), '\t', ref noDefaultAction);
			}
			if (activeSession != null)
			{
				if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB || nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB)
				{
					// NavigateField returns false when the expansion has already ended, so Tab
					// falls through to the pending-action check and the default action.
					if (activeSession.NavigateField(nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
						return true;
				}
			}
			// A PreExec action fires only on Tab and only while an extension exists.
			if (EditorSource.PendingAction?.Timing == ExpansionTiming.PreExec && nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB && languageservice != null)
			{
				// Interlocked.Exchange clears the slot as it reads it, so a pending action fires
				// at most once.
				Interlocked.Exchange(ref EditorSource.PendingAction, null)?.Activate(this);
				return true;
			}
		}
		else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID || guidCmdGroup == PopupCommandSet)
		{
			bool isStd97 = guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID;
			// For the standard group this is PasteNextTBXCBItem; for the popup group it is command
			// 1.
			if (isStd97 ? nCmdId == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem : nCmdId == 1)
			{
				if (languageservice != null)
				{
					var pt = GetCaretScreenPoint(TextView);
					// The invoke point is placed one line height below the caret. If the extension
					// accepts the post, ExecutePaste runs later through it and the command counts
					// as handled; otherwise the command falls through.
					if (ErrorHandler.Succeeded(this.TextView.GetLineHeight(out int lineHeight)))
						if (languageservice.TryPostInvoke(new Point(pt.X, pt.Y + lineHeight), new ThreadStart(ExecutePaste)))
							return true;
				}
			}
			else if (isStd97 && nCmdId == (uint)VSConstants.VSStd97CmdID.F1Help)
			{
				// A fresh args object per F1 press; Handled is read only after every subscriber
				// has run.
				var args = new CommandEventArgs();
				PreCommand?.Invoke(this, args);
				if (args.Handled)
					return true;
			}
		}

		// Converting pvaIn to a char, or the hooks themselves, can throw. Any exception here is
		// dropped and flow continues to the noDefaultAction check.
		try
		{
			if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
			{
				char typedChar = Convert.ToChar(Marshal.GetObjectForNativeVariant(pvaIn));
				languageservice?.OnTypeChar(GetViewEditor(), typedChar, ref noDefaultAction);

				// A successful wrap or unwrap replaces the keystroke entirely.
				if (wrapSelectionWithBraces && WrapSelection(typedChar))
					return true;
			}
			else if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPLETEWORD && EditorSource.BypassCompleteWord)
			{
				// With BypassCompleteWord set, CompleteWord is reported as not handled here and
				// the base pre-exec step is skipped.
				return false;
			}
		}
		catch
		{
		}
		if (noDefaultAction)
			return true;
		return base.HandlePreExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
	}

	/// <summary>
	/// With a language extension present, smart indent is done by the source's own caret-line
	/// indenter instead of the base one.
	/// </summary>
	public override bool HandleSmartIndent()
	{
		if (EditorSource.File.Extension == null)
			return base.HandleSmartIndent();
		return EditorSource.IndentCaretLine(TextView);
	}

	/// <summary>
	/// The extension is told about the editor registered for the view passed in, which is not
	/// necessarily this filter's TextView.
	/// </summary>
	public override void OnChangeCaretLine(IVsTextView view, int line, int column)
	{
		base.OnChangeCaretLine(view, line, column);
		EditorSource.File.Extension?.OnPositionChanged(EditorSource?.File.Editors.EditorFor(view), line);
		viewState.RaiseCaretMoved();
	}

	/// <summary>
	/// The completion host hears about the focus loss before the base handler runs; the view state
	/// hears last.
	/// </summary>
	public override void OnKillFocus(IVsTextView view)
	{
		EditorSource.CompletionHost.OnViewEvent(this, ViewEventKind.FocusLost);
		base.OnKillFocus(view);
		viewState.OnAccessChanged(ViewEventKind.FocusLost);
	}

	/// <summary>
	/// Uses the same order as OnKillFocus: completion host, base handler, then view state.
	/// </summary>
	public override void OnSetFocus(IVsTextView view)
	{
		EditorSource.CompletionHost.OnViewEvent(this, ViewEventKind.FocusGained);
		base.OnSetFocus(view);
		viewState.OnAccessChanged(ViewEventKind.FocusGained);
	}

	/// <summary>
	/// Looks up this filter's registered editor for its own view; the result can be null.
	/// </summary>
	private TextViewEditor GetViewEditor() => EditorSource?.File.Editors.EditorFor(TextView);

	/// <summary>
	/// Escape goes to the completion host only when no completor is active; if the host takes it,
	/// the command ends here.
	/// </summary>
	protected override int ExecCommand(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
	{
		if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.CANCEL && !EditorSource.IsCompletorActive && EditorSource.CompletionHost.HandlesEscape(EditorSource))
			return VSConstants.S_OK;

		// Opens a command-call scope on the shared source that lasts for the whole execution;
		// HandlePostExec reads it through Commands.Current().
		using (var call = EditorSource.Commands.Begin(guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, this))
		{
			// A result already set on the call short-circuits all further handling.
			if (call.Result.HasValue)
				return call.Result.Value;

			bool isUndoRedo = false;
			if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
				if (nCmdId == (uint)VSConstants.VSStd97CmdID.Undo || nCmdId == (uint)VSConstants.VSStd97CmdID.Redo)
				{
					isUndoRedo = true;
					// Undo and redo run inside compound depth, which the finally block below
					// resets.
					viewState?.SetCompoundDepth(true);
				}

			var languageservice = EditorSource.File.Extension;
			// This group and id pair is routed to MetadataGoto; QueryCommandStatus enables the
			// same pair through CanExecute.
			if (languageservice != null && guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c") && nCmdId == 35113)
			{
				languageservice.Execute(CommandKind.MetadataGoto, GetViewEditor(), null);
				return VSConstants.S_OK;
			}
			if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.OPENFILE && languageservice != null)
			{
				languageservice.Execute(CommandKind.ContextAction, GetViewEditor(), null);
				return VSConstants.S_OK;
			}
			if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF && languageservice != null)
			{
				EditorSource.CollapseToDefinitions();
				return VSConstants.S_OK;
			}
			if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.RENAME && languageservice != null)
			{
				languageservice.Execute(CommandKind.Rename, GetViewEditor(), null);
				return VSConstants.S_OK;
			}
			// A file belonging to a single-file project is built through b_4_2 in Autodetect mode.
			// Otherwise the command goes to the hierarchy that owns the open document, which
			// returns E_FAIL when the document is not open as code.
			if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPILE)
			{
				var path = EditorSource.GetFilePath();
				if (EditorSource.CompletionHost.FindSingleFileProject(path) is SingleFileProject project)
				{
					project.b_4_2(path, SingleFileBuildMode.Autodetect);
					return VSConstants.S_OK;
				}
				return GetHierarchyTarget().Execute(ref guidCmdGroup, nCmdId);
			}
			if (guidCmdGroup == VSConstants.VSStd2K && (nCmdId == (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET || nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH))
			{
				if (languageservice != null)
				{
					Guid languageGuid = languageservice.ExtensionId;
					if (languageGuid != Guid.Empty)
					{
						TextView.GetBuffer(out IVsTextLines buffer);
						var selection = new TextSpan[1];
						// Needs a successful selection read, a buffer that supports expansions and
						// an expansion manager; if any is missing, nothing happens and the command
						// falls through.
						if (ErrorHandler.Succeeded(TextView.GetSelectionSpan(selection)) && buffer is IVsExpansion expansion && ExpansionManager != null)
						{
							if (activeSession != null)
								activeSession.Dispose();
							bool surroundWith = nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH;
							// The session captures the current selection, which serves as the
							// insertion span and, for Surround With, as the text to re-insert
							// after the snippet.
							activeSession = new ExpansionSession(EditorSource, TextView, expansion, languageGuid, selection[0], surroundWith);
							// Shows the picker; the chosen snippet comes back through
							// ExpansionSession.OnItemChosen. This branch does not return, so the
							// command continues to the later checks and the base ExecCommand.
							ExpansionManager.InvokeInsertionUI(TextView, activeSession, languageGuid, null, 0, 0, null, 0, 0, surroundWith ? "Surround With" : "Insert Snippet", null);
						}
					}
				}
			}
			// The host-configured alias id for the function list; a value of 0 disables the alias.
			var optionID = (uint)EditorSource.CompletionHost.FunctionListCommandId;
			if ((guidCmdGroup == FunctionListCommandSet && nCmdId == FunctionListCommandId)
				|| (guidCmdGroup == typeof(ViewCommandId).GUID && optionID != 0 && nCmdId == optionID))
			{
				if (languageservice != null)
				{
					var expansionContext = EditorSource.CompletionHost.Expansions;
					// When the completion host has no expansion context, the function-list command
					// falls through unhandled.
					if (expansionContext != null)
					{
						languageservice.Execute(CommandKind.FuncFinder, GetViewEditor(), expansionContext);
						return VSConstants.S_OK;
					}
				}
			}

			try
			{
				// Commands in the ViewCommandId group are decided here; only the first two go to
				// the source's Goto object.
				if (guidCmdGroup == typeof(ViewCommandId).GUID)
				{
					var viewCommand = (ViewCommandId)nCmdId;
					if (viewCommand == ViewCommandId.GoToDefinition || viewCommand == ViewCommandId.FindAllReferences)
					{
						// With no Goto object the command still reports S_OK and does nothing.
						EditorSource.Goto?.Execute(viewCommand == ViewCommandId.FindAllReferences);
						return VSConstants.S_OK;
					}
					if (languageservice != null)
						return languageservice.ExecuteCommand(GetViewEditor(), viewCommand, nCmdexecopt, pvaIn, pvaOut);
				}
				else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == (uint)VSConstants.VSStd97CmdID.FindReferences)
				{
					// Find References is recorded through HandleGoto and then also reaches the
					// base ExecCommand below.
					HandleGoto((VSConstants.VSStd97CmdID)nCmdId);
				}

				if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
				{
					if (nCmdId == (uint)VSConstants.VSStd97CmdID.Copy || nCmdId == (uint)VSConstants.VSStd97CmdID.Cut)
					{
						// The extension's state is captured before the base copy or cut and
						// restored after it.
						object clipboardState = null;
						if (languageservice != null)
							languageservice.GetState(GetViewEditor(), out clipboardState);
						var res = base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
						if (languageservice != null)
							languageservice.SetState(GetViewEditor(), clipboardState);
						return res;
					}
				}
				return base.ExecCommand(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut);
			}
			finally
			{
				// Runs for every command that reached the try block: compound depth is reset after
				// undo or redo, and a caret move is always raised.
				if (isUndoRedo)
					viewState?.SetCompoundDepth(false);
				viewState?.RaiseCaretMoved();
			}
		}
	}

	/// <summary>
	/// Post-processing for the call that ExecCommand opened. A nonzero Marker is replayed as a
	/// typed character, packed into a native VARIANT. A disposed call triggers parameter info. When
	/// call.Owner.a is true, everything after that, including the pending action, is skipped.
	/// </summary>
	public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool noDefaultAction)
	{
		var call = EditorSource.Commands.Current();
		if (call != null)
		{
			if (call.Marker != 0)
			{
				using (var varWrapper = new VariantBuffer())
				{
					Marshal.GetNativeVariantForObject(call.Marker, varWrapper.Pointer);
					// Goes back through ExecCommand, so the replayed character passes through the
					// same command scope and finally block.
					ExecuteCommand(VSConstants.VSStd2KCmdID.TYPECHAR, varWrapper.Pointer);
				}
			}
			if (call.IsDisposed)
				ExecuteCommand(VSConstants.VSStd2KCmdID.PARAMINFO);
			if (call.Owner.a)
				return;
		}

		base.HandlePostExec(ref guidCmdGroup, nCmdId, nCmdexecopt, pvaIn, pvaOut, noDefaultAction);
		// Paste is recognized in both command groups. After it, only the first recorded line
		// change is reformatted.
		if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.PASTE
			|| guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdId == (uint)VSConstants.VSStd97CmdID.Paste)
		{
			var changes = EditorSource.LastLineChanges;
			if (changes != null && changes.Length > 0)
			{
				var languageservice = EditorSource.File.Extension;
				if (languageservice != null)
				{
					var collection = languageservice.Format(GetViewEditor(), SpanConverter.ToSourceRange(
						new TextSpan
						{
							iStartLine = changes[0].iStartLine,
							iStartIndex = changes[0].iStartIndex,
							iEndLine = changes[0].iNewEndLine,
							iEndIndex = changes[0].iNewEndIndex
						}), FormatMode.WholeLinesAtBothEnds, out SourceRange? pivot);
					if (collection != null)
						FormattingService.d(GetViewEditor(), collection, pivot, null);
				}
			}
		}

		// PostExec actions fire after any command, not only Tab, and are taken atomically so they
		// fire once.
		if (EditorSource.PendingAction?.Timing == ExpansionTiming.PostExec)
		{
			ExpansionAction pendingAction = Interlocked.Exchange(ref EditorSource.PendingAction, null);
			if (pendingAction != null)
				pendingAction.Activate(this);
		}
	}

	/// <summary>
	/// Only expression lookups are customized. When an extension exists, its range must be valid
	/// and contain the position, otherwise the base is used without trying the resolver. Without an
	/// extension, an ExpressionResolver on the completion host can supply start and end columns
	/// within that one line.
	/// </summary>
	public override int GetWordExtent(int line, int index, uint flags, TextSpan[] span)
	{
		if ((flags & (uint)WORDEXTFLAGS.WORDEXT_FINDEXPRESSION) != 0)
		{
			var languageservice = EditorSource.File.Extension;

			if (languageservice != null)
			{
				var position = new SourceCoordinates(line, index);
				SourceRange extent = languageservice.GetExtentAt(GetViewEditor(), position);
				if (extent.IsValid && extent.Contains(position))
				{
					span[0] = SpanConverter.ToTextSpan(extent);
					return VSConstants.S_OK;
				}
			}
			else if (EditorSource.CompletionHost?.Language is ExpressionResolver resolver)
			{
				if (resolver.TryGetFullExpression(EditorSource.GetLine(line), index, out int startOffset, out int endOffset))
				{
					span[0] = new TextSpan { iStartLine = line, iEndLine = line, iStartIndex = startOffset, iEndIndex = endOffset };
					return VSConstants.S_OK;
				}
			}
		}
		return base.GetWordExtent(line, index, flags, span);
	}

	/// <summary>
	/// Finds the hierarchy and item id of the document when it is open in code view. Otherwise it
	/// returns an empty target whose status is 0 and whose execute returns E_FAIL.
	/// </summary>
	private HierarchyCommandTarget GetHierarchyTarget()
	{
		if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(EditorSource.CompletionHost.Site, EditorSource.GetFilePath(), VSConstants.LOGVIEWID_Code, out IVsUIHierarchy hierarchy, out uint itemId, out IVsWindowFrame window))
			return new HierarchyCommandTarget { Hierarchy = hierarchy, ItemId = itemId };
		return new HierarchyCommandTarget();
	}

	/// <summary>
	/// Fetched lazily from the text manager and cached. It stays null, and the lookup is retried
	/// next time, when the service is not an IVsTextManager2.
	/// </summary>
	private IVsExpansionManager ExpansionManager
	{
		get
		{
			if (expansionManager == null)
			{
				if (!(EditorSource.CompletionHost.GetService(typeof(SVsTextManager)) is IVsTextManager2 vsTextManager2))
					return null;
				vsTextManager2.GetExpansionManager(out expansionManager);
			}
			return expansionManager;
		}
	}

	/// <summary>
	/// Returns OLECMDF flags, or 0 when a command is hidden or disabled. The first matching rule
	/// wins, so the order of the checks decides the result.
	/// </summary>
	protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdId)
	{
		var languageservice = EditorSource.File.Extension;

		if (guidCmdGroup == new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c")
			&& nCmdId == 35113
			&& languageservice != null
			&& languageservice.CanExecute(CommandKind.MetadataGoto, GetViewEditor()))
			return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;

		if (guidCmdGroup == VSConstants.VSStd2K)
		{
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.OPENFILE)
				if (languageservice != null && languageservice.CanExecute(CommandKind.ContextAction, GetViewEditor()))
					return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.ECMD_LEFTCLICK)
				return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.INSERTSNIPPET || nCmdId == (uint)VSConstants.VSStd2KCmdID.SURROUNDWITH)
			{
				if (languageservice != null)
					if (languageservice.ExtensionId != Guid.Empty)
						return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			}
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RENAME && languageservice != null && languageservice.CanExecute(CommandKind.Rename, GetViewEditor()))
				return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.OUTLN_COLLAPSE_TO_DEF)
				return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			// For a single-file project, a_6_2 decides. If it returns false, flow continues to the
			// later checks and the base status. Files outside a single-file project get the owning
			// hierarchy's own status.
			if (nCmdId == (uint)VSConstants.VSStd2KCmdID.COMPILE)
			{
				var path = EditorSource.GetFilePath();
				if (EditorSource.CompletionHost.FindSingleFileProject(path) is SingleFileProject project)
				{
					if (project.a_6_2(path, SingleFileBuildMode.Autodetect))
						return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
				}
				else
					return GetHierarchyTarget().QueryStatus(ref guidCmdGroup, nCmdId);
			}
		}
		else if (guidCmdGroup == typeof(ViewCommandId).GUID)
		{
			var optionID = EditorSource.CompletionHost.FunctionListCommandId;
			if (optionID != 0 && (int)nCmdId == optionID)
			{
				// Once the fixed function-list command has been queried, the alias is hidden
				// unless the list was opened by command.
				if (functionListQueried && !EditorSource.CompletionHost.FunctionListOpenedByCommand)
					return 0;
				if (languageservice != null && languageservice.CanExecute(CommandKind.FuncFinder, GetViewEditor()))
					return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
				return 0;
			}
			// Goto commands are enabled only when the source has a Goto object; the remaining view
			// commands ask the extension.
			var viewCommand = (ViewCommandId)nCmdId;
			if (viewCommand == ViewCommandId.GoToDefinition || viewCommand == ViewCommandId.FindAllReferences)
			{
				if (EditorSource.Goto == null)
					return 0;
				else
					return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			}
			if (languageservice != null)
				return languageservice.QueryCommandStatus(GetViewEditor(), viewCommand);
		}
		if (guidCmdGroup == FunctionListCommandSet && nCmdId == FunctionListCommandId)
		{
			// Set as a side effect of a status query; it affects the later alias check above.
			functionListQueried = true;
			if (languageservice != null && languageservice.CanExecute(CommandKind.FuncFinder, GetViewEditor()))
				return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
		}
		else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
		{
			if (nCmdId == (uint)VSConstants.VSStd97CmdID.FindReferences)
				return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
			// Goto Reference is refused with E_FAIL instead of a flag value.
			if (nCmdId == (uint)VSConstants.VSStd97CmdID.GotoRef)
				return VSConstants.E_FAIL;
		}
		if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == (uint)VSConstants.VSStd97CmdID.PasteNextTBXCBItem && languageservice != null)
			return (int)OLECMDF.OLECMDF_ENABLED | (int)OLECMDF.OLECMDF_SUPPORTED;
		return base.QueryCommandStatus(ref guidCmdGroup, nCmdId);
	}

	/// <summary>
	/// Returns true only when the buffer was changed. An opening brace or parenthesis wraps the
	/// selection; a closing one unwraps it when the selected text starts and ends with the matching
	/// pair. Empty selections, and multi-line selections made only of line breaks, return false so
	/// the character is typed normally.
	/// </summary>
	bool WrapSelection(char typedChar)
	{
		char opening = '\0';
		char closing = '\0';
		bool wrap;
		switch (typedChar)
		{
		case '{':
			opening = '{'; closing = '}'; wrap = true;
			break;
		case '}':
			opening = '{'; closing = '}'; wrap = false;
			break;
		case '(':
			opening = '('; closing = ')'; wrap = true;
			break;
		case ')':
			opening = '('; closing = ')'; wrap = false;
			break;
		default:
			return false;
		}

		ErrorHandler.ThrowOnFailure(TextView.GetSelection(out int startLine, out int startColumn, out int endLine, out int endColumn));
		if (startLine == endLine && startColumn == endColumn)
			return false;
		var text = "";
		if (startLine != endLine && ErrorHandler.Succeeded(TextView.GetSelectedText(out text)))
		{
			var trimmed = text?.Trim('\r', '\n');
			if (trimmed == "")
				return false;
		}
		bool reverse = false;
		// ReplaceLines needs start before end. A backwards selection is swapped here and swapped
		// back before SetSelection, so the direction of the selection is kept.
		if (startLine > endLine || (startLine == endLine && startColumn > endColumn))
		{
			Swap(ref startLine, ref endLine);
			Swap(ref startColumn, ref endColumn);
			reverse = true;
		}
		ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));
		if (wrap)
			text = opening.ToString() + text + closing.ToString();
		else if (text.Length >= 2 && text[0] == opening && text[text.Length - 1] == closing)
			text = text.Substring(1, text.Length - 2);
		else
			return false;
		ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out IVsTextLines buffer));
		var replaced = new TextSpan[1];
		IntPtr newBStr = Marshal.StringToBSTR(text);
		try
		{
			ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(startLine, startColumn, endLine, endColumn, newBStr, text.Length, replaced));
		}
		finally
		{
			Marshal.FreeBSTR(newBStr);
		}
		// Only the end line gains or loses characters at its end. Example: "abc" selected at
		// columns 4 to 7 on one line, with '(' typed, becomes "(abc)" and the end column moves to
		// 9. On a multi-line selection only the closing character lands on the end line, so the
		// shift is 1.
		if (wrap)
			endColumn += (startLine == endLine) ? 2 : 1;
		else
			endColumn -= (startLine == endLine) ? 2 : 1;

		if (reverse)
		{
			Swap(ref startLine, ref endLine);
			Swap(ref startColumn, ref endColumn);
		}
		ErrorHandler.ThrowOnFailure(TextView.SetSelection(startLine, startColumn, endLine, endColumn));
		return true;
	}

	private static void Swap(ref int left, ref int right) { int tmp = left; left = right; right = tmp; }
	/// <summary>
	/// The command group is taken from typeof(Ty).GUID, so Ty must be a command enum carrying its
	/// group's GUID. The call goes through this class's ExecCommand, not straight to the base.
	/// </summary>
	private void ExecuteCommand<Ty>(Ty command, IntPtr? pvaIn = null)
	{
		var group = typeof(Ty).GUID;
		ExecCommand(ref group, Convert.ToUInt32(command), 0, pvaIn ?? IntPtr.Zero, IntPtr.Zero);
	}
	/// <summary>
	/// Callback posted to the extension by the paste-from-toolbox branch of HandlePreExec.
	/// </summary>
	private void ExecutePaste()
	{
		ExecuteCommand(VSConstants.VSStd97CmdID.Paste);
	}
	/// <summary>
	/// Its default value has a null hierarchy and acts as a target that does nothing.
	/// </summary>
	struct HierarchyCommandTarget
	{
		public IVsUIHierarchy Hierarchy;
		public uint ItemId;
		/// <summary>
		/// Asks the hierarchy about exactly one command and returns its flags, or 0 on failure.
		/// </summary>
		public int QueryStatus(ref Guid group, uint commandId)
		{
			if (Hierarchy == null)
				return 0;

			var commands = new OLECMD[]
			{
				new OLECMD { cmdID = commandId }
			};
			if (ErrorHandler.Succeeded(Hierarchy.QueryStatusCommand(ItemId, ref group, 1, commands, IntPtr.Zero)))
			{
				return (int)commands[0].cmdf;
			}
			return 0;
		}
		public int Execute(ref Guid group, uint commandId)
		{
			if (Hierarchy == null)
				return VSConstants.E_FAIL;
			return Hierarchy.ExecCommand(ItemId, ref group, commandId, 0, IntPtr.Zero, IntPtr.Zero);
		}
	}

	#region classes

	#region IVsExpansionClient

	/// <summary>
	/// Snippet client for one insertion span. The session field is non-null only while an expansion
	/// is live, and NavigateField, TryCancelExpansion and Dispose all depend on that.
	/// </summary>
	internal class ExpansionSession : IVsExpansionClient, IDisposable
	{
		private readonly IVsExpansion expansion;
		private readonly Guid languageGuid;
		private readonly TextSpan span;

		private IVsExpansionSession session;
		private CodeWindowSource source;
		private IVsTextView view;
		private readonly bool surroundWith;
		private string selectedText;
		private bool insertingSnippetXml;

		public ExpansionSession(CodeWindowSource source, IVsTextView view, IVsExpansion expansion, Guid languageGuid, TextSpan span, bool surroundWith)
		{
			this.expansion = expansion;
			this.languageGuid = languageGuid;
			this.source = source;
			this.view = view;
			this.span = span;
			this.surroundWith = surroundWith;
		}

		/// <summary>
		/// Called when the editor ends the expansion; clearing session makes later Tab and Enter
		/// fall through.
		/// </summary>
		public int EndExpansion()
		{
			session = null;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Formats only spans[0], in tight mode. The edits are applied only when this view still
		/// has a registered editor.
		/// </summary>
		public int FormatSpan(IVsTextLines buffer, TextSpan[] spans)
		{
			var languageservice = source.File.Extension;
			if (languageservice != null)
			{
				var markers = languageservice.Format(source.File.Editors.EditorFor(view), SpanConverter.ToSourceRange(spans[0]), FormatMode.FormatTightly, out SourceRange? pivot);
				if (markers != null)
				{
					var editor = source.File.Editors.EditorFor(view);
					if (editor == null)
						return VSConstants.S_OK;
					FormattingService.d(editor, markers, pivot, null);
				}
			}
			return VSConstants.S_OK;
		}

		/// <summary>
		/// No custom snippet functions are provided.
		/// </summary>
		public int GetExpansionFunction(IXMLDOMNode xmlFunctionNode, string fieldName, out IVsExpansionFunction func)
		{
			func = null;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Every snippet kind is accepted.
		/// </summary>
		public int IsValidKind(IVsTextLines buffer, TextSpan[] spans, string kind, out int isValid)
		{
			isValid = 1;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Every snippet type is accepted.
		/// </summary>
		public int IsValidType(IVsTextLines buffer, TextSpan[] spans, string[] types, int typeCount, out int isValid)
		{
			isValid = 1;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// For Surround With, the text captured before insertion replaces the span the session
		/// reports as its end, and the replaced range is then formatted.
		/// </summary>
		public int OnAfterInsertion(IVsExpansionSession expansionSession)
		{
			if (surroundWith && selectedText != null)
			{
				var endOfExpansion = new TextSpan[1];
				if (ErrorHandler.Succeeded(expansionSession.GetEndSpan(endOfExpansion)) && ErrorHandler.Succeeded(view.GetBuffer(out IVsTextLines buffer)))
				{
					var newBStr = Marshal.StringToBSTR(selectedText);
					var adjusted = new TextSpan[1];
					TextSpan endSpan = endOfExpansion[0];
					int result = buffer.ReplaceLines(endSpan.iStartLine, endSpan.iStartIndex, endSpan.iEndLine, endSpan.iEndIndex, newBStr, selectedText.Length, adjusted);
					Marshal.FreeBSTR(newBStr);
					if (ErrorHandler.Succeeded(result))
					{
						FormatSpan(buffer, adjusted);
					}
				}
			}
			return VSConstants.S_OK;
		}

		public int OnBeforeInsertion(IVsExpansionSession expansionSession)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Ends any live expansion, leaving the caret, then captures the text of the stored span
		/// before the insertion overwrites it.
		/// </summary>
		private void PrepareSelection()
		{
			EndCurrentSession(true);
			if (surroundWith)
				view.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out selectedText);
		}
		/// <summary>
		/// Called by the picker UI or by SnippetSelectionAction; the returned session becomes the
		/// live one.
		/// </summary>
		public int OnItemChosen(string title, string path)
		{
			PrepareSelection();
			return expansion.InsertNamedExpansion(title, path, span, this, languageGuid, 0, out session);
		}
		/// <summary>
		/// Parses the XML with external resolution off and throws if it does not load. The document
		/// element is then inserted as a "snippet" expansion at the stored span.
		/// </summary>
		public void InsertSnippetXml(string snippetXml)
		{
			PrepareSelection();

			MSXML.DOMDocument document = (MSXML.DOMDocument)new MSXML.DOMDocumentClass();
			document.resolveExternals = false;
			if (!document.loadXML(snippetXml))
				throw new Exception("Failed to load snippet contents");

			insertingSnippetXml = true;
			expansion.InsertSpecificExpansion(document.documentElement, span, this, languageGuid, "snippet", out session);
		}
		public void ReindentLines(int firstLine, int lastLine)
		{
			if (!ErrorHandler.Succeeded(view.GetBuffer(out IVsTextLines buffer)))
				return;
			if (!ErrorHandler.Succeeded(buffer.GetLineCount(out int lineCount)))
				return;
			var lineSeparator = "\r\n";
			if (firstLine - 1 > 0)
				if (ErrorHandler.Succeeded(buffer.GetLengthOfLine(firstLine - 1, out int startOffset)))
					if (ErrorHandler.Succeeded(buffer.GetLineText(firstLine - 1, startOffset, firstLine - 1 + 1, 0, out string previousSeparator)))
						lineSeparator = previousSeparator;
			var separatorBStr = Marshal.StringToBSTR(lineSeparator);
			try
			{
				var adjusted = new TextSpan[1];
				for (var line = firstLine; line <= lastLine; line++)
				{
					if (!ErrorHandler.Succeeded(buffer.GetLengthOfLine(line, out int endOffset)))
						continue;
					// The text from the end of a line to column 0 of the next line is exactly that
					// line's terminator.
					if (!ErrorHandler.Succeeded(buffer.GetLineText(line, endOffset, line + 1, 0, out string separator)))
						continue;
					if (separator != lineSeparator)
						buffer.ReplaceLines(line, endOffset, line + 1, 0, separatorBStr, lineSeparator.Length, adjusted);
				}
			}
			finally
			{
				Marshal.FreeBSTR(separatorBStr);
			}
		}
		/// <summary>
		/// Acts only when the text before the caret on its line is empty or only spaces and tabs.
		/// It then moves the caret to column 0 and lets the source indent the line; otherwise the
		/// caret is left where it is.
		/// </summary>
		public int PositionCaretForEditing(IVsTextLines buffer, TextSpan[] spans)
		{
			if (ErrorHandler.Failed(view.GetCaretPos(out int line, out int col)))
				return VSConstants.S_OK;
			var contents = "";
			view.GetTextStream(line, 0, line, col, out contents);
			if (contents == null)
				return VSConstants.S_OK;
			foreach (var ch in contents)
				if (ch != ' ' && ch != '\t')
					return VSConstants.S_OK;
			view.SetCaretPos(line, 0);
			source.IndentCaretLine(view);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Ends a live expansion with the caret left in place.
		/// </summary>
		public void Dispose()
		{
			if (session != null)
				EndCurrentSession(true);
		}
		/// <summary>
		/// Returns true when a live session took the Tab or Shift+Tab.
		/// </summary>
		public bool NavigateField(bool previous)
		{
			if (session == null)
				return false;
			if (previous)
				session.GoToPreviousExpansionField();
			else
				session.GoToNextExpansionField(0);
			return true;
		}
		/// <summary>
		/// Ends the expansion without leaving the caret; HandlePreExec uses the true result to
		/// consume Enter.
		/// </summary>
		public bool TryCancelExpansion()
		{
			if (session == null)
				return false;
			EndCurrentSession(false);
			return true;
		}
		/// <summary>
		/// Safe to call repeatedly: it returns at once when no expansion is live.
		/// </summary>
		private void EndCurrentSession(bool leaveCaret)
		{
			if (session == null)
				return;
			session.EndCurrentExpansion(leaveCaret ? 1 : 0);
			session = null;
			insertingSnippetXml = false;
		}
	}
	#endregion IVsExpansionClient

	/// <summary>
	/// PreExec actions fire only on Tab in HandlePreExec; PostExec actions fire after any command
	/// in HandlePostExec.
	/// </summary>
	internal enum ExpansionTiming { PreExec, PostExec }

	/// <summary>
	/// Deferred snippet insertion stored in the source's PendingAction; Span is the insertion span
	/// passed to the new session.
	/// </summary>
	internal abstract class ExpansionAction
	{
		public TextSpan Span;
		public ExpansionTiming Timing;

		protected abstract void ApplyExpansion(ExpansionSession session);

		/// <summary>
		/// Does nothing without an extension or when the buffer does not support expansions.
		/// Otherwise it disposes the filter's previous session and builds a new non-surround
		/// session. The session is stored as active only after ApplyExpansion returns.
		/// </summary>
		public void Activate(SnippetViewFilter context)
		{
			var languageservice = context.EditorSource.File.Extension;
			context.TextView.GetBuffer(out IVsTextLines buffer);
			if (languageservice != null)
			{
				if (buffer is IVsExpansion expansion)
				{
					context.activeSession?.Dispose();
					var session = new ExpansionSession(context.EditorSource, context.TextView, expansion, languageservice.ExtensionId, Span, false);
					ApplyExpansion(session);
					context.activeSession = session;
				}
			}
		}
	}

	/// <summary>
	/// Inserts a snippet chosen by title and path.
	/// </summary>
	internal class SnippetSelectionAction : ExpansionAction
	{
		internal VsExpansion Expansion;
		protected override void ApplyExpansion(ExpansionSession session) { session.OnItemChosen(Expansion.title, Expansion.path); }
	}

	/// <summary>
	/// Inserts a snippet given as raw XML text.
	/// </summary>
	internal class SnippetTextAction : ExpansionAction
	{
		public string Content;
		protected override void ApplyExpansion(ExpansionSession session) { session.InsertSnippetXml(Content); }
	}

	#endregion
	#endregion Methods
}
