/*
 * Intercepts editor commands on one text view. It inserts itself into the view's command-filter
 * chain when constructed and removes itself on Dispose. Exec reads the context stored by
 * SetContext. When that context has a SourceFile handler, Exec sends parameter-info and
 * member-list commands to the handler instead of passing them on, and tells the handler after each
 * typed character has gone through. QueryStatus always reports those commands as available.
 */
using DravidorDevTools.Highlighting;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
using System;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;

class CommandFilter : IVsTextViewFilter, IOleCommandTarget, IDisposable
{
	IOleCommandTarget nextTarget = null;
	readonly IVsTextView view;
	readonly CompletionHost host;
	CommandContext context;
	public CommandFilter(CompletionHost host, IVsTextView view)
	{
		this.view = view;
		this.host = host;
		// AddCommandFilter returns the next target in the chain, and every command not consumed
		// here goes to it. A failing HRESULT throws from the constructor.
		ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out nextTarget));
	}

	public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
	{
		// Dispose clears the next target, so after it every command is refused.
		if (nextTarget == null)
			return VSConstants.E_FAIL;

		// The field is read once, so the checks and calls below all use the same context even if
		// SetContext replaces it meanwhile.
		var context = this.context;

		if (context != null && context.Handler != null)
		{
			// Returning S_OK without forwarding consumes these commands, so the next target never
			// sees them while a handler is set.
			if (pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
				switch ((VSConstants.VSStd2KCmdID)nCmdID)
				{
					case VSConstants.VSStd2KCmdID.PARAMINFO:
						context.Handler.ShowCompletionOrTip(context, CommandAction.ShowParameterInfo);
						return VSConstants.S_OK;

					case VSConstants.VSStd2KCmdID.COMPLETEWORD:
					case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
						context.Handler.ShowCompletionOrTip(context, CommandAction.ShowCompletion);
						return VSConstants.S_OK;
				}
		}

		// TYPECHAR is forwarded first, so the character is already in the buffer when the handler
		// is told. The next target's HRESULT is returned either way.
		int hr = nextTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		if (context != null && context.Handler != null && pguidCmdGroup == VsMenus.guidStandardCommandSet2K && nCmdID == (int)VSConstants.VSStd2KCmdID.TYPECHAR)
			context.Handler.ShowCompletionOrTip(context, CommandAction.TypeChar);

		return hr;
	}

	public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
	{
		if (nextTarget == null)
			return VSConstants.E_FAIL;

		// The next target fills in the flags first. The loop then overrides them, marking the
		// three completion commands enabled and supported even when no context is set.
		int hr = nextTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);

		if (pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
			for (int i = 0; i < prgCmds.Length; i++)
				switch ((VSConstants.VSStd2KCmdID)prgCmds[i].cmdID)
				{
					case VSConstants.VSStd2KCmdID.PARAMINFO:
					case VSConstants.VSStd2KCmdID.COMPLETEWORD:
					case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
						prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
						break;
				}

		return hr;
	}


	public int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
	{
		pbstrText = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetPairExtents(int iLine, int iIndex, TextSpan[] pSpan)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
	{
		return VSConstants.E_NOTIMPL;
	}

	public void Dispose()
	{
		if (nextTarget != null)
		{
			view.RemoveCommandFilter(this);
			nextTarget = null;
		}
	}

	public void OnCaretChanged(bool isPartialSpan, int startPosition, int lengthToBrace)
	{
	}

	public class CommandContext
	{
		public string Text;
		public SourceFile Handler;
		public IVsTextLines Buffer;
		public TextSpan[] Spans;
		public object Tag;
		public IVsTextView View;
	}

	/// <summary>
	/// The whole context object is replaced rather than edited field by field, which is what lets
	/// Exec work from one snapshot. View is always this filter's own view.
	/// </summary>
	public void SetContext(string signature, SourceFile calledFrom, IVsTextLines pBuffer, TextSpan[] primaryCaretSpans, object braceMatchId)
	{
		this.context = new CommandContext() { Text = signature, Handler = calledFrom, Buffer = pBuffer, Spans = primaryCaretSpans, Tag = braceMatchId, View = view };
	}
}
