/*
 * Adapts Visual Studio text buffers and views to the editor interfaces used by the completion
 * code. EditorCache maps each text view to its registered SnippetViewFilter and keeps the most
 * recently used one in front of the lookup. EditorFor falls back to a new TextViewEditor when a
 * view has no filter. TextLinesEditor answers position, length and text queries by calling
 * IVsTextLines, turns failing HRESULTs into exceptions, and runs text and token reads through the
 * GUI thread invoker. TextInputHandler commits completions by activating a snippet expansion or by
 * sending keystroke commands through a temporary filter on the view, and PropertyStore reads and
 * writes an object reached through IVsUserData by reflection.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

class EditorCache
{
	public EditorCache(IVsTextLines textLines, CompletionHost host)
	{
		m_textLines = textLines;
		m_host = host;
	}

	/// <summary>
	/// Keyed by view, and Register overwrites any earlier entry for the same view, so a view has at
	/// most one filter.
	/// </summary>
	Dictionary<IVsTextView, SnippetViewFilter> m_ExtensionsForViews = new Dictionary<IVsTextView, SnippetViewFilter>();
	private IVsTextLines m_textLines;
	private CompletionHost m_host;

	/// <summary>
	/// One-entry cache in front of the dictionary: Register sets it, and Unregister clears it only
	/// when the removed filter is the cached one.
	/// </summary>
	SnippetViewFilter m_LastUsedExtensions;
	public SnippetViewFilter ContextFor(IVsTextView view)
	{
		// A null view returns the cached filter instead of doing a lookup, and that filter may
		// itself be null.
		if (view == null || view == m_LastUsedExtensions?.TextView)
			return m_LastUsedExtensions;

		var extensions = m_ExtensionsForViews.GetOrDefault(view);
		// A miss leaves the cache as it was and returns null.
		if(extensions != null)
			m_LastUsedExtensions = extensions;

		return extensions;
	}

	public TextViewEditor EditorFor(IVsTextView view)
	{
		// A view without a filter gets a new TextViewEditor on each call. It has no parser, so
		// token queries on it only echo the requested offset.
		return ContextFor(view)?.viewState ?? new TextViewEditor(m_host, m_textLines, view, null);
	}

	public void Register(SnippetViewFilter ext)
	{
		m_ExtensionsForViews[ext.TextView] = m_LastUsedExtensions = ext;
	}

	public void Unregister(SnippetViewFilter ext)
	{
		m_ExtensionsForViews.Remove(ext.TextView);
		if (ext == m_LastUsedExtensions)
			m_LastUsedExtensions = null;
	}
}

class TextLinesEditor : IPositionMapper, ISourceNavigator, ISourceRangeProvider, ISourceTextAccess
{
	protected readonly CompletionHost languageService;
	protected readonly IVsTextLines textLines;
	protected readonly CodeWindowSource parser;
	public TextLinesEditor(CompletionHost host, IVsTextLines textLines, CodeWindowSource parser)
	{
		languageService = host;
		this.textLines = textLines;
		this.parser = parser;
	}

	public int LineCount
	{
		// ThrowOnFailure turns a failing HRESULT from the buffer into an exception, so the caller
		// never receives an unset count.
		get { int count; ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out count)); return count; }
	}

	public int GetLineLength(int line)
	{
		int result;
		ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(line, out result));
		return result;
	}

	public int GetCharIndex(SourceCoordinates coordinates)
	{
		int result;
		// Converts a line and column into an absolute character index in the buffer;
		// GetCoordinatesAt does the reverse.
		ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLineIndex(coordinates.Line, coordinates.CharOffset, out result));
		return result;
	}

	public virtual void ReplaceRange(SourceRange range, string newValue)
	{
		SpanConverter.ReplaceRange(textLines, range.InclusiveStart, range.ExclusiveEnd, newValue);
	}

	public string GetTextInRange(SourceRange range, bool tagsForEmbeddedBlocks)
	{
		// The read runs on the GUI thread, and the invoker returns the lambda's string to the
		// caller.
		return PopupServices.Instance.GetGuiThreadInvoker().Get(() => SpanConverter.GetRangeContents(textLines, range, tagsForEmbeddedBlocks));
	}

	public TokenSpan GetTokenInfo(SourceCoordinates coords)
	{
		return PopupServices.Instance.GetGuiThreadInvoker().Get(() =>
		  {
			  // With no parser the result is an empty span at the offset with token 0, so offset 7
			  // gives (0, 7, 7). A negative offset asks for the line's lexer state instead,
			  // returned in the token slot with a zero-width span at column 0.
			  if (parser == null)
				  return new TokenSpan(0, coords.CharOffset, coords.CharOffset);
			  else if (coords.CharOffset < 0)
				  return new TokenSpan(parser.GetLineState(coords.Line), 0, 0);

			  var info = parser.GetTokenInfo(coords.Line, coords.CharOffset);
			  return new TokenSpan(info.Token, info.StartIndex, info.EndIndex);
		  });
	}

	public SourceCoordinates GetCoordinatesAt(int pos)
	{
		int line, index;
		ErrorHandler.ThrowOnFailure(textLines.GetLineIndexOfPosition(pos, out line, out index));
		return new SourceCoordinates(line, index);
	}

	public string GetNewLine2(int line)
	{
		// Falls back to CRLF when there is no parser or the parser returns null.
		return parser?.GetNewLine(line) ?? "\r\n";
	}
}

class TextInputHandler : CommitRequest
{
	private readonly CodeWindowSource m_source;
	private readonly IVsTextView m_textView;

	public TextInputHandler(CodeWindowSource source, IVsTextView textView, CompletionResultSet results, ISourceEditor editor, SourceCoordinates position, string text, int length, bool complete, char commitChar)
		: base(results, editor, position, text, length, complete, commitChar)
	{
		m_source = source;
		m_textView = textView;
	}

	public override void InsertExpansion(object expansion, SourceRange range, bool deferred)
	{
		// A VsExpansion is handled in one of three ways. A deferred one is stored as pending. With
		// an active view filter it runs at once. Otherwise it is stored and a Tab is sent through
		// the view's command chain. Any other expansion object clears a stale pending action.
		if (expansion is VsExpansion vsExpansion)
		{
			var action = new SnippetViewFilter.SnippetSelectionAction { Expansion = vsExpansion };
			action.Span = SpanConverter.ToTextSpan(range);
			action.Timing = SnippetViewFilter.ExpansionTiming.PreExec;
			if (deferred)
			{
				m_source.PendingAction = action;
				return;
			}

			var filter = m_source.ViewTracker.GetActiveView()?.Filter;
			if (filter != null)
			{
				action.Activate(filter);
				return;
			}

			m_source.PendingAction = action;
			TypeCharacter('\t');
			return;
		}

		m_source.PendingAction = null;
	}

	public override void TypeCharacter(char ch)
	{
		// Characters go through the standard 2K command set, so they follow the same command path
		// as typed keys. Backspace and Tab have their own commands, and any other character is
		// sent as TYPECHAR with the character packed into a native VARIANT.
		Guid cmdGroup = VsMenus.guidStandardCommandSet2K;
		// The temporary filter is removed when the using block disposes it, after the command has
		// run.
		using (var filter = new CommandFilter(m_textView))
		{
			switch (ch)
			{
				case '\b':
					filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
					return;
				case '\t':
					filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
					return;
				default:
					using (var variant = new VariantBuffer())
					{
						Marshal.GetNativeVariantForObject(ch, variant.Pointer);
						filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, variant.Pointer, IntPtr.Zero);
						return;
					}
			}
		}
	}

	/// <summary>
	/// Adding itself to the view's command chain hands back the next target, so Exec here starts at
	/// the filter just below it.
	/// </summary>
	private class CommandFilter : IOleCommandTarget, IDisposable
	{
		private IOleCommandTarget m_next;
		private IVsTextView m_view;

		public CommandFilter(IVsTextView view)
		{
			m_view = view;
			ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out m_next));
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// The Guid is copied so the next target cannot change the caller's value through the
			// ref.
			Guid group = pguidCmdGroup;
			return m_next.Exec(ref group, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			Guid group = pguidCmdGroup;
			return m_next.QueryStatus(ref group, cCmds, prgCmds, pCmdText);
		}

		public void Dispose()
		{
			// m_next is cleared so a second Dispose does not try to remove the filter again.
			if (m_next != null)
			{
				ErrorHandler.ThrowOnFailure(m_view.RemoveCommandFilter(this));
				m_next = null;
			}
		}
	}
}

class PropertyStore
{
	private object m_userData;

	public PropertyStore(IVsTextLines lines)
	{
		// A buffer without IVsUserData leaves m_userData null, so GetValue returns null and
		// SetValue does nothing.
		if (lines is IVsUserData userData)
		{
			var guid = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
			userData.GetData(ref guid, out m_userData);
		}
	}

	public object GetValue(object key)
	{
		if (m_userData == null)
			return null;

		try
		{
			// Reflection reads a Properties object from the stored data and calls the first
			// non-generic GetProperty that GetMethods lists. If that call throws, the loop stops
			// and null is returned, and any other failure, such as a missing Properties member, is
			// swallowed.
			object properties = m_userData.GetType().GetProperty("Properties").GetValue(m_userData, new object[0]);
			foreach (MethodInfo method in properties.GetType().GetMethods())
			{
				if (method.IsGenericMethod || method.Name != "GetProperty")
					continue;

				try
				{
					return method.Invoke(properties, new object[] { key });
				}
				catch
				{
					break;
				}
			}
		}
		catch
		{
		}

		return null;
	}

	public void SetValue(object key, object value)
	{
		if (m_userData == null)
			return;

		try
		{
			object properties = m_userData.GetType().GetProperty("Properties").GetValue(m_userData, new object[0]);
			foreach (MethodInfo method in properties.GetType().GetMethods())
			{
				// set_Item is the indexer setter. Only the first non-generic one is invoked, and
				// any error is swallowed.
				if (method.IsGenericMethod || method.Name != "set_Item")
					continue;

				method.Invoke(properties, new object[] { key, value });
				break;
			}
		}
		catch
		{
		}
	}
}
