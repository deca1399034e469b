/*
 * Binds one document path to a Visual Studio text view and to that buffer's OLE undo manager, and
 * uses the undo stack to mark and roll back to a point in the edit history. A checkpoint is a
 * marker undo unit placed inside the newest parent undo unit. Reverting issues Undo commands until
 * the unit holding the marker is on top again. A review session from ShowChangeset captures such a
 * checkpoint at its start, links the tagger's line session to the window's parse source, and rolls
 * back when that session raises BlockChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using DravidorDevTools.Documents;
using DravidorDevTools.Editor;
using DravidorDevTools.Editor.Interfaces;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

internal class UndoableDocument : ChangesetView, IDisposable
{
	private readonly ClangLanguageProvider provider;

	private readonly DocumentPath documentPath;

	private readonly ChangeReviewContext reviewContext;
	private readonly AnnotationSettings settings;

	IWpfTextView editor;
	IOleUndoManager undoManager;
	readonly bool isReadOnly;

	public UndoableDocument(ClangLanguageProvider a_Provider, DocumentPath a_Path, ChangeReviewContext a_ReviewContext, AnnotationSettings a_Settings, IWpfTextView textView)
	{
		this.provider = a_Provider;
		this.documentPath = a_Path;
		this.reviewContext = a_ReviewContext;
		this.settings = a_Settings;
		isReadOnly = (a_Settings & AnnotationSettings.ReadOnly) != 0;

		this.SetTextView(textView);
	}

	/// <summary>
	/// Only the first non-null view is bound, and later calls are ignored. The undo manager is set
	/// only when the buffer carries an IVsTextBuffer; without one, GetUndoUnits returns null.
	/// </summary>
	public void SetTextView(IWpfTextView textView)
	{
		if (textView == null)
			return;
		if (editor != null)
			return;

		editor = textView;
		if (textView.TextBuffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out IVsTextBuffer buf))
			buf.GetUndoManager(out undoManager);
	}

	public bool IsReadOnly => isReadOnly;

	/// <summary>
	/// Scans forward from pos, clamped to the string bounds, to the first '\n', then backward if
	/// none is found. Returns true when that '\n' follows '\r', false when it does not, and null
	/// when the text has no '\n'. Example: "a\r\nb" with pos 0 finds '\n' at index 2 after '\r',
	/// giving true.
	/// </summary>
	static bool? UsesCrLfNear(string c, int pos)
	{
		if (pos < 0)
			pos = 0;
		if (pos > c.Length)
			pos = c.Length;
		for (int i = pos; i < c.Length; i++)
		{
			if (c[i] == '\n')
			{
				if (i > 0 && c[i - 1] == '\r')
					return true;
				return false;
			}
		}
		for (int i = pos - 1; i >= 0; i--)
		{
			if (c[i] == '\n')
			{
				if (i > 0 && c[i - 1] == '\r')
					return true;
				return false;
			}
		}
		return null;
	}
	/// <summary>
	/// Counts '\r' and '\n' characters. Text with no '\r', or with equal counts, is not mixed.
	/// Example: "a\r\nb\nc" has 1 and 2, giving true.
	/// </summary>
	private static bool HasMixedLineEndings(string t)
	{
		int crlf = 0;
		int lf = 0;
		foreach (var c in t)
		{
			if (c == '\r')
				crlf++;
			else if (c == '\n')
				lf++;
		}

		if (crlf == 0)
			return false;
		if (crlf == lf)
			return false;
		return true;
	}


	/// <summary>
	/// Pulls undo units one at a time until a fetch fails or returns nothing. An exception keeps
	/// whatever was gathered. An empty result is returned as null, and callers treat the last
	/// element as the newest unit.
	/// </summary>
	IOleUndoUnit[] GetUndoUnits()
	{
		var ret = new List<IOleUndoUnit>();
		IEnumOleUndoUnits enumer = null;
		try
		{
			undoManager?.EnumUndoable(out enumer);
			if (enumer != null)
			{
				var unit = new IOleUndoUnit[1];
				while (ErrorHandler.Succeeded(enumer.Next(1, unit, out uint fetched)) && fetched >= 1)
					ret.Add(unit[0]);
			}
		}
		catch { }
		if (ret.Count == 0)
			return null;
		return ret.ToArray();
	}

	public StructurallyEditableDocumentCheckpoint CreateCheckpoint(EditorConnection a_Connection)
	{
		// Without a bound view, the checkpoint text comes from the file on disk.
		string currentText = editor?.TextBuffer?.CurrentSnapshot.GetText() ?? File.ReadAllText(documentPath.FullPath);
		return new StructurallyEditableDocumentCheckpoint(new UndoStateCheckpoint(this), currentText, null);
	}

	public void Dispose()
	{
		// Releases this document's binding in the language provider.
		provider.RemoveDocumentBinding(documentPath);
	}

	public void CloseView()
	{
		if (editor != null)
			editor.Close();
	}

	/// <summary>
	/// Shows a changeset in the bound view as a review session: the view's changeset tagger builds the session's edits
	/// from the changeset. Null while no view is bound.
	/// </summary>
	public IChangesetSession ShowChangeset(ChangesetModel model)
	{
		if (editor == null)
			return null;
		var session = provider.ChangesetAdornment.GetTagger(editor, model, reviewContext);
		session.Rebuild();
		// The code window source may be absent, and the session checks it for null wherever it is
		// used.
		editor.TextBuffer.Properties.TryGetProperty(typeof(CodeWindowSource), out CodeWindowSource source);
		return new DocumentParseSession(this, model, source, session);
	}

	public void RequestReparse()
	{
		if (editor != null && editor.TextBuffer.Properties.TryGetProperty(typeof(CodeWindowSource), out CodeWindowSource source) && source != null)
			source.ParseController?.Invalidate(ParseInvalidationKind.Full);
	}

	private class DocumentParseSession : IChangesetSession, CodeWindowSource.IParseClient
	{
		private readonly UndoableDocument owner;
		private readonly CodeWindowSource source;
		private readonly ChangesetAdornmentTagger2.LineAdornmentSession session;
		private UndoStateCheckpoint checkpoint;
		private bool closed;
		private readonly ChangesetModel model;

		public DocumentParseSession(UndoableDocument a_Owner, ChangesetModel a_Model, CodeWindowSource a_Source, ChangesetAdornmentTagger2.LineAdornmentSession a_Session)
		{
			owner = a_Owner;
			model = a_Model;
			source = a_Source;
			session = a_Session;
			// Any LinesChanged notification ends the session, the same way a closed buffer does.
			session.LinesChanged += OnBufferClosed;
			// The checkpoint is captured before any review edit, so a revert returns to the state
			// at session start.
			checkpoint = new UndoStateCheckpoint(owner);
			checkpoint.Applied += OnCheckpointApplied;
			if (source != null)
				source.ActiveSession = this;

			session.BlockChanged += OnRevertRequested;
		}

		private void OnCheckpointApplied(object a_Sender, EventArgs e)
		{
			if (closed)
				return;
			// A missing owner or review context leaves confirmed null, which counts as declined
			// and throws to cancel the undo step.
			var confirmed = owner?.reviewContext?.TryConfirm(new ConfirmationPrompt(owner.provider));
			if (!confirmed.GetValueOrDefault())
				throw new System.OperationCanceledException();
		}

		public ChangesetModel ViewHost => model;

		public bool IsDeferred { get; private set; } = true;

		public void SetUndoEnabled(bool enabled)
		{
			session.SetConfirmed(enabled);
		}

		public PopupContent GetParseResult(int line)
		{
			return session.CreatePopupRequest(line);
		}

		public event ChangesetSessionEventHandler ParseCompleted;

		public void StartParse()
		{
			IsDeferred = false;
			source?.BeginParse();
		}

		/// <summary>
		/// The source's active session is cleared only if it is still this one, so a newer session
		/// stays attached. Setting closed makes later checkpoint callbacks skip the confirmation
		/// prompt.
		/// </summary>
		public void OnBufferClosed(EditorCommand command)
		{
			if (source?.ActiveSession == this)
				source.ActiveSession = null;

			closed = true;
			session.Dispose();
			ParseCompleted?.Invoke(this, command);
		}

		public void FlushPending()
		{
			session.MoveToFirstEdit();
		}

		private void OnRevertRequested(EditorCommand command)
		{
			// Closing first sets closed, so if the marker unit is invoked while undoing,
			// OnCheckpointApplied returns without prompting.
			OnBufferClosed(command);
			checkpoint?.RevertToState();
		}

		private class ConfirmationPrompt : IUserPrompt
		{
			private ClangLanguageProvider host;

			public ConfirmationPrompt(ClangLanguageProvider a_Host)
			{
				host = a_Host;
			}

			public DravidorDevGUI.GuiInvoker Invoker => PopupServices.GetInstance().Invoker;

			/// <summary>
			/// Cancel maps to null, Yes to true and any other answer to false.
			/// </summary>
			public bool? AskUser(string message)
			{
				var res = ErrorReporter.ShowQuestion("{0}", message);
				if (res == CommonDialogResult.Cancel)
					return null;
				return res == CommonDialogResult.Yes;
			}
			/// <summary>
			/// Always returns false. A stored Yes or No is kept without asking. Any other value
			/// prompts the user, throws on Cancel, and writes the answer back through the ref
			/// parameter so later calls do not ask again.
			/// </summary>
			public bool ResolveYesNoAsk(ref Dravidor.Core.Settings.YesNoAsk setting, string message)
			{
				switch (setting)
				{
					case Dravidor.Core.Settings.YesNoAsk.Yes:
					case Dravidor.Core.Settings.YesNoAsk.No:
						return false;
					default:
						var res = ErrorReporter.ShowQuestion("{0}", message);
						if (res == CommonDialogResult.Cancel)
							throw new System.OperationCanceledException();
						setting = res == CommonDialogResult.Yes ? Dravidor.Core.Settings.YesNoAsk.Yes : Dravidor.Core.Settings.YesNoAsk.No;
						return false;
				}

			}
		}
	}

	private class UndoStateCheckpoint : IUndoStateReference, IOleUndoUnit
	{
		UndoableDocument parent;

		readonly IWpfTextView editor;
		private bool isAtBottom = false;
		/// <summary>
		/// Captures the editor at creation. An empty undo stack marks the checkpoint as at the
		/// bottom; otherwise the marker is added inside the newest unit when that unit is a parent
		/// unit.
		/// </summary>
		public UndoStateCheckpoint(UndoableDocument a_Parent)
		{
			parent = a_Parent;
			editor = parent.editor;
			var units = parent.GetUndoUnits();
			IOleUndoUnit newestUnit = null;
			if (units != null)
				newestUnit = units.LastOrDefault();
			isAtBottom = newestUnit == null;
			if (newestUnit is IOleParentUndoUnit parentUnit)
				parentUnit.Add(this);
		}

		public bool HasEditsSince
		{
			get
			{
				// At the bottom, any unit now on the stack means edits. Otherwise FindUnit returns
				// S_OK (0) only while the marker is still inside the newest unit, so any newer
				// unit pushed on top makes this true.
				var units = parent.GetUndoUnits();
				IOleUndoUnit newestUnit = null;
				if (units != null)
					newestUnit = units.LastOrDefault();
				if (this.isAtBottom)
					return newestUnit != null;
				int? position = (newestUnit as IOleParentUndoUnit)?.FindUnit(this);
				return position != 0;
			}
		}

		public void RevertToState()
		{
			int? previousCount = null;
			// A bottom checkpoint with no bound view has nothing to undo.
			if (isAtBottom && parent.editor == null)
				return;
			if (editor != null && parent.editor != editor)
				throw new Exception("The saved undo state was captured from a different editor");
			for (; ; )
			{
				// Each pass undoes one unit and stops at an empty stack or once the unit holding
				// the marker is newest. Example: with three units and the marker in the oldest,
				// two undos leave one unit, which breaks the loop.
				var units = parent.GetUndoUnits();
				if (units == null)
					return;
				// The stack must shrink on every pass; otherwise the loop throws instead of
				// repeating forever.
				if (previousCount != null && units.Length >= previousCount)
					throw new Exception("Undo operation did not undo anyhing");
				previousCount = units.Length;
				if (isAtBottom)
				{
					if (units.Length == 0)
						return;
				}
				else
				{
					// Searches from the newest unit down for the parent unit that holds the
					// marker.
					var top = Enumerable.Reverse(units).OfType<IOleParentUndoUnit>().FirstOrDefault(i => this.IsPresent(i));
					if (top == null)
						throw new Exception("Cannot locate the saved undo checkpoint in the undo stack");
					if (top == units.LastOrDefault())
						break;
				}
				// The undo is sent as the standard Undo command through the undo manager's command
				// target, and a failing HRESULT throws.
				var cmd = (IOleCommandTarget)parent.undoManager;
				Guid cmdGroup = typeof(VSConstants.VSStd97CmdID).GUID;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(cmd.Exec(ref cmdGroup, (uint)VSConstants.VSStd97CmdID.Undo, 0, IntPtr.Zero, IntPtr.Zero));
			}
		}
		bool IsPresent(IOleParentUndoUnit unit) => unit.FindUnit(this) == 0;
		public event EventHandler Applied;
		/// <summary>
		/// The undo manager calls Do when it undoes or redoes this unit, which raises Applied.
		/// </summary>
		void IOleUndoUnit.Do(IOleUndoManager pUndoManager)
		{
			Applied?.Invoke(this, EventArgs.Empty);
		}
		void IOleUndoUnit.GetDescription(out string pbstrDescription)
		{
			pbstrDescription = null;
		}
		void IOleUndoUnit.GetUnitType(out Guid pclsid, out int plID)
		{
			// The marker reports an empty class ID and type 0.
			pclsid = new Guid();
			plID = 0;
		}
		void IOleUndoUnit.OnNextAdd()
		{
		}
	}
}
