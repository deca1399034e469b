/*
 * Supplies C++ code completion to the editor's async completion pipeline. InitializeCompletion
 * decides whether a trigger starts a session and which span it covers. GetCompletionContextAsync
 * runs the language parser on a thread-pool thread and keeps its suggestions in a
 * CompletionSession attached to the editor session, and UpdateCompletionListAsync filters them
 * whenever the typed text changes. Editor CompletionItems carry only an index into that stored
 * suggestion list, which GetDescriptionAsync and TryCommit use to find the suggestion again.
 * TextViewAdapter and SourceLineSpan convert between buffer offsets and line/column coordinates,
 * and ImageCache turns language-service icons into editor image elements once per key.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Dravidor.Core.Tools;
using Dravidor.GUI.WPF;
using DravidorDevGUI.Suggestions;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Editor.Suggestions;
using DravidorDevTools.Parsing;
using CppProjectEngine;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using ITextView = Microsoft.VisualStudio.Text.Editor.ITextView;
using TokenTriggers = Microsoft.VisualStudio.Package.TokenTriggers;

class CompletionSource : IAsyncCompletionSource, IAsyncCompletionItemManager, IAsyncCompletionCommitManager
{
	readonly CodeWindowSource _Owner;
	readonly IVsEditorAdaptersFactoryService _ViewAdapter;
	private readonly ExtentProvider _Logger;
	readonly ImageCache _ImageManager;
	/// <summary>
	/// Private key for CompletionItem.Properties. Items built by VisibleHintToCompletionItem store
	/// their suggestion index under it. Items without it, such as the numbered items from
	/// GetCompletionContextAsync and the fallback item from UpdateCompletionListAsync, get no
	/// description and make TryCommit cancel.
	/// </summary>
	readonly object _HintProperty = new object();
	/// <summary>
	/// Enumerable.Range takes a start and a count, so this covers codes 32 to 125, and '~' itself
	/// is left out because the count is 126 - 32 = 94. Removing the 52 ASCII letters leaves 42
	/// characters, digits and '_' among them.
	/// </summary>
	static readonly char[] _AllCommitCharacters = Enumerable.Range(' ', '~' - ' ').Select(r => (char)r).Where(r => (r < 'a' || r > 'z') && (r < 'A' || r > 'Z')).ToArray();
	public IEnumerable<char> PotentialCommitCharacters => _AllCommitCharacters;

	public CompletionSource(CodeWindowSource owner, ITextBuffer buffer, IVsEditorAdaptersFactoryService viewAdapter)
	{
		_Owner = owner;
		_ViewAdapter = viewAdapter;

		// Throws when the owner has no completion host. The image cache is stored back on the
		// host, so every CompletionSource for that host shares one cache of converted icons.
		var completionHost = _Owner.CompletionHost ?? throw new Exception("Failed to locate the language service object");
		_ImageManager = completionHost.ImageManager as ImageCache;
		if(_ImageManager == null)
			completionHost.ImageManager = _ImageManager = new ImageCache(completionHost.LanguageServiceImageList);
		_Logger = _Owner.CompletionHost.Language.DebugLogger;
	}

	//This is the span of the identifier that the caret is currently in. If the caret is right after the identifier with a space in between, it will return a non-null span at that position
	static SourceLineSpan GetTokenMargins(SnapshotPoint caret)
	{
		int pos = caret.Position;
		var containingLine = caret.GetContainingLine() ?? throw new Exception($"Failed to locate matching line");
		int len = pos - containingLine.Start.Position;
		string text = caret.Snapshot.GetText(containingLine.Start.Position, len);
		int validStart = pos, validEnd = validStart;
		// Walks left from the caret over characters for which IsIdentifierChar is true. The span
		// ends at the caret and is empty when the preceding character fails that test.
		for (int i = text.Length - 1; i >= 0 && CppTextEngine.IsIdentifierChar(text[i]); i--)
			validStart--;
		// Example: the caret is at 120 on a line starting at 100, and the two characters before
		// the caret pass IsIdentifierChar while the third does not. This gives validStart 118 and
		// validEnd 120, which are columns 18 to 20.
		return new SourceLineSpan
		{
			StartPosition = validStart,
			EndPosition = validEnd,
			Line = containingLine
		};
	}

	public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger triggerValue, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken cancellationToken)
	{
		_Logger?.LogMessage("GetCompletionContextAsync() - starting");
		var margins = GetTokenMargins(triggerLocation);
		var parser = (IParser)_Owner.CompletionHost.Language.Parser;
		// isMacro is false only for Backspace triggers. It goes both to the context lookup and to
		// the parse request.
		bool isMacro = (triggerValue.Reason != CompletionTriggerReason.Backspace);
		// The token type is read at the span's start column, but the completion context is read at
		// its end column, which is the caret.
		var requestInfo = new CompletionRequestInfo(_Owner.TargetOptions,
				null,
				margins.ToSourceCoordinates(),
				_Owner.GetTokenInfo(margins.LineNumber, margins.StartColumn).Type,
				_Owner.GetCompletionContext(margins.LineNumber, margins.EndColumn, isMacro));
		var document = new TextViewAdapter(session.TextView, _Owner);
		var request = new SourceParseRequest.CodeComplete(null, requestInfo, document, null, null, isMacro);
		// The parse runs on a thread-pool thread, and its outcome is read from request.Result
		// afterwards. A null Result falls through to the default CompletionQueryResult.
		await Task.Run(() => parser.SendParseRequest(request));

		var result = request.Result?.ToSuggestions(document, new SourceCoordinates(margins.LineNumber, margins.StartColumn)) ?? default(CompletionQueryResult);
		if(result.f == null)
		{
			_Logger?.LogMessage($"GetCompletionContextAsync({margins}) -> empty");
			return CompletionContext.Empty; //Returning non-null CompletionContext will interrupt the completion session even when we do not have any results
		}

		// replacement.g below may adjust range, which is then handed to the CompletionSession.
		var range = result.c;

		try
		{
			// If replacement.f() holds and the buffer text just before the token still equals
			// replacement.a, that text is replaced by replacement.d. Example: an a of length 2 and
			// a d of length 1 give delta -1, so a token at 120..123 moves to 119..122. Line is
			// fetched again because the old line belongs to the pre-edit snapshot and the column
			// properties subtract its start. Any exception skips the rewrite but keeps the
			// results.
			var replacement = result.a;
			if(replacement.f())
			{
				int delta = replacement.d.Length - replacement.a.Length;
				var old = new Span(margins.StartPosition - replacement.a.Length, replacement.a.Length);
				if(session.TextView.TextBuffer.CurrentSnapshot.GetText(old) == replacement.a)
				{
					session.TextView.TextBuffer.Replace(old, replacement.d);
					margins.StartPosition += delta;
					margins.EndPosition += delta;
					margins.Line = session.TextView.TextSnapshot.GetLineFromLineNumber(margins.Line.LineNumber);
					replacement.g(ref range);
				}
			}
		}
		catch
		{
		}

		var sessionData = new CompletionSessionData(new CompletionResultSet(result));
		(_Owner.CompletionHost.Language as IPresenterHost)?.BindSessionParametersToPersistentSettings(sessionData);

		_Logger?.LogMessage("GetCompletionContextAsync() before switch to GUI thread");

		_Logger?.LogMessage("GetCompletionContextAsync() switched to GUI thread");
		// Attach stores this object in session.Properties, which is how GetSession finds the
		// suggestions, span and selection in later callbacks. result.d becomes its filter state.
		new CompletionSession(session, sessionData, margins, _Owner, _Owner.CompletionHost, document, result.d, range).Attach();

		// These items are only numbered entries, one per suggestion. The visible items, with
		// names, icons and hint indexes, are built in UpdateCompletionListAsync.
		var results = new CompletionItem[sessionData.Suggestions.j().Length];
		for(int i = 0; i < results.Length; i++)
			results[i] = new CompletionItem("#" + i, this);

		_Logger?.LogMessage($"GetCompletionContextAsync({margins}) -> {results.Length} results");
		return new CompletionContext(ImmutableArray.Create(results));
	}

	public async Task<object> GetDescriptionAsync(IAsyncCompletionSession session, CompletionItem item, CancellationToken cancellationToken)
	{
		try
		{
			var extension = CompletionSession.GetSession(session) ?? throw new Exception("Missing session extension");
			// Items without a hint index get an empty description. A missing session or any
			// exception also gives an empty description.
			if(!item.Properties.TryGetProperty(_HintProperty, out int hintId))
				return "";
			var hint = extension.result.Suggestions.f(hintId, DescriptionKind.Default);
			if(hint == null)
				return "";
			return PopupServices.Invoke(()=>new SuggestionDescriptionPopup(PopupServices.GetResources(), hint, null));
		}
		catch
		{
		}
		return "";
	}
	
	public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
	{
		_Logger?.LogMessage("InitializeCompletion()");
		try
		{
			// A default CompletionStartData declines the trigger. Only the four reasons listed
			// below go further.
			if (!_Owner.SuggestMembers)
				return new CompletionStartData();

			switch (trigger.Reason)
			{
				case CompletionTriggerReason.Invoke:
					break;
				case CompletionTriggerReason.InvokeAndCommitIfUnique:
					break;
				case CompletionTriggerReason.Insertion:
					break;
				case CompletionTriggerReason.Backspace:
					break;
				default:
					return new CompletionStartData();
			}

			var margins = GetTokenMargins(triggerLocation);
			var tokenInfo = _Owner.GetTokenInfo(margins.LineNumber, margins.EndColumn);
			// Backspace opens a session only when the token at the caret carries the MemberSelect
			// trigger.
			if (trigger.Reason == CompletionTriggerReason.Backspace && (tokenInfo.Trigger & TokenTriggers.MemberSelect) == 0)
				return new CompletionStartData();

			// The applicable span covers the identifier characters before the caret. It is empty
			// right after a character that fails IsIdentifierChar.
			var applicableTo = new SnapshotSpan(triggerLocation.Snapshot, new Span(margins.StartPosition, margins.Length));

			try
			{
				_Logger?.LogMessage($"InitializeCompletion({margins.LineNumber}, {margins.StartColumn}):  \"{margins}\"");
			}
			catch
			{
			}

			return new CompletionStartData(CompletionParticipation.ProvidesItems, applicableTo);
		}
		catch (Exception ex)
		{
			Diagnostics2.Default2.HandleException(ex, "failed to create completion session");
		}
		return new CompletionStartData();
	}

	public async Task<FilteredCompletionModel> UpdateCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionDataSnapshot data, CancellationToken token)
	{
		_Logger?.LogMessage("UpdateCompletionListAsync() - background thread");

		var extension = CompletionSession.GetSession(session);
		if (extension == null)
			return null;

		_Logger?.LogMessage("UpdateCompletionListAsync() - GUI thread");

		// TrimStart with an empty array strips leading white space.
		var filter = extension.GetSearchText().TrimStart(Array.Empty<char>());
		// Filter toggles from the editor toolbar are copied onto the matching category buttons by
		// display text before the list is filtered.
		foreach (var f in data.SelectedFilters.EnsureNotNull())
			extension.SetFilterChecked(f.Filter.DisplayText, f.IsSelected);

		_Logger?.LogMessage($"UpdateCompletionListAsync() UpdateList starting");
		var updated = extension.result.UpdateList(filter);
		_Logger?.LogMessage($"UpdateCompletionListAsync() UpdateList done");

		// Each visible entry keeps its index into the full suggestion list. A missing suggestion
		// is shown as "???".
		var newItems = updated.filteredItems.Entries.EnsureNotNull()
			.Select(entry => VisibleHintToCompletionItem(extension.result.Suggestions.j().TryGet(entry.Index), entry.Index))
			.ToArray();
		_Logger?.LogMessage($"UpdateCompletionListAsync() created items");

		var selection = updated.GetSelection();
		// selection.index can be negative when nothing is selected. The model gets at least 0, but
		// selectedIndex keeps the raw value so TryCommit can cancel.
		int selected = Math.Max(0, selection.index);
		extension.selectedIndex = selection.index;
		_Logger?.LogMessage($"UpdateCompletionListAsync(\"{filter}\") -> {newItems.Length} results");

		// When nothing matches and the filter holds a character that fails IsIdentifierChar, the
		// session is dismissed. Otherwise, for example with an empty filter, one item whose text
		// is the filter itself keeps the list open. That item has no hint index, so committing it
		// is cancelled.
		if (newItems.Length == 0)
		{
			if (IsUserTypedText(filter))
			{
				session.Dismiss();
				return null;
			}
			else
			{
				newItems = new[]
				{
					new CompletionItemWithHighlight(new CompletionItem(filter, this))
				};
			}
		}

		// Selected is used when the selection came from matching the typed text, and SoftSelected
		// otherwise. Only visible filter buttons appear.
		var model = new FilteredCompletionModel(ImmutableArray.Create(newItems),
			selected,
			extension.filterButtons.Where(r => r.IsVisible).Select(ToCompletionFilter).ToImmutableArray(),
			selection.inferSelectionFromText
			? UpdateSelectionHint.Selected : UpdateSelectionHint.SoftSelected,
			false,
			null);

		_Logger?.LogMessage($"UpdateCompletionListAsync() returning");

		return model;
	}

	/// <summary>
	/// Returns true when at least one character fails IsIdentifierChar. Null, empty and all-such
	/// strings return false.
	/// </summary>
	static bool IsUserTypedText(string text)
	{
		if (text == null)
			return false;
		foreach (var c in text)
			if (!CppTextEngine.IsIdentifierChar(c))
				return true;
		return false;
	}

	CompletionFilterWithState ToCompletionFilter(ICategoryFilterButton button)
	{
		// The CompletionFilterWithState is cached in button.Tag, so its text, access key and icon
		// are built once. Its selected flag is refreshed from IsChecked on each call, and the
		// result is stored back.
		var filter = button.Tag as CompletionFilterWithState ?? new CompletionFilterWithState(new CompletionFilter(button.Text, new string(button.AccessKey, 1), _ImageManager.CreateImageElement(button.Icon)), true, button.IsChecked);
		button.Tag = filter = filter.WithSelected(button.IsChecked);
		return filter;
	}

	CompletionItemWithHighlight VisibleHintToCompletionItem(CompletionSymbol symbol, int index)
	{
		string text = symbol?.a_2() ?? "???";
		var image = symbol == null ? default(ImageKey) : symbol.g_2();
		var item = new CompletionItem(text, this, _ImageManager.CreateImageElement(image));
		// This is the index into the full suggestion list, read back by GetDescriptionAsync and
		// TryCommit.
		item.Properties[_HintProperty] = index;
		// A highlighted symbol gets one span over its whole text, for example (0, 6) for a
		// six-letter name.
		if (symbol != null && (symbol.GetFlags() & CompletionSymbolFlags.Highlighted) != 0)
			return new CompletionItemWithHighlight(item, ImmutableArray.Create(new Span(0, text.Length)));
		return new CompletionItemWithHighlight(item);
	}

	public async Task<ImmutableArray<CompletionItem>> SortCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionInitialDataSnapshot data, CancellationToken token)
	{
		// The list is returned as given, because UpdateCompletionListAsync builds the visible
		// order from UpdateList's entries.
		return data.InitialList;
	}

	public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token)
	{
		try
		{
			var extension = CompletionSession.GetSession(session);
			if (extension == null)
				return false;

			string searchText = extension.GetSearchText();
			// Without a filter state, a character commits only when it fails IsIdentifierChar.
			bool result = extension.filterState?.d_2(searchText, extension.selectedIndex, typedChar) ?? !CppTextEngine.IsIdentifierChar(typedChar);
			_Logger?.LogMessage($"ShouldCommitCompletion('{typedChar}', {token.IsCancellationRequested}) -> {result}");
			return result;
		}
		catch (Exception ex)
		{
			// Any failure declines the commit instead of passing the exception to the editor.
			_Logger?.LogMessage($"ShouldCommitCompletion('{typedChar}') -> {ex.Message}");
			return false;
		}
	}

	public CommitResult TryCommit(IAsyncCompletionSession session, ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
	{
		var extension = CompletionSession.GetSession(session);
		// CommitResult(true, CancelCommit) marks the key as handled while committing nothing.
		if (extension == null || extension.selectedIndex < 0)
			return new CommitResult(true, CommitBehavior.CancelCommit);

		var viewAdapter = _ViewAdapter.GetViewAdapter(session.TextView);
		_Logger?.LogMessage($"TryCommit({extension.selectedIndex})");
		if (extension.selectedIndex < 0)
			return new CommitResult(true, CommitBehavior.CancelCommit);

		if (!item.Properties.TryGetProperty(_HintProperty, out int hintIndex))
			return new CommitResult(true, CommitBehavior.CancelCommit);

		string searchText = extension.GetSearchText();
		// Usage is recorded before the commit is attempted.
		extension.result.Suggestions.j().TryGet(hintIndex)?.RecordUsage();

		bool isCommit = true;
		// When the filter state is a CommitHandler, it does the insertion. If it returns false,
		// request.Text replaces the session's applicable span, mapped onto the current snapshot.
		// With any other filter state, no text is written here.
		var handler = extension.filterState as CommitHandler;
		if (handler != null)
		{
			var request = new TextInputHandler(_Owner, viewAdapter, extension.result.Suggestions, extension.textView, extension.triggerCoordinates, searchText, hintIndex, isCommit, typedChar);
			if (!handler.a_4_2_2_2_2_2(request))
			{
				_Logger?.LogMessage("TryCommit(): fallback commit of '" + request.Text + "'");
				if (!request.Text.IsNullOrEmpty())
					buffer.Replace(session.ApplicableToSpan.GetSpan(buffer.CurrentSnapshot).Span, request.Text);
			}
		}

		var commandResult = CommandResult.b(typedChar, isCommit);
		var pending = _Owner.Commands.Current();
		if (pending != null)
		{
			pending.Owner = commandResult;
			var caret = session.TextView.Selection.Start;
			try
			{
				// Parameter info is requested when the character before the caret is '(' or when
				// ',' was typed. The && binds first, so a typed ',' is enough on its own.
				if (caret.Position.Position > 0 && caret.Position.Snapshot.GetText()[caret.Position.Position - 1] == '(' || typedChar == ',')
					pending.ShowParameterInfo = true;
			}
			catch
			{
			}

			// If the command result does not already set a, typing '(', '<' or '[' sets it on
			// pending.Owner and records the bracket as Marker.
			if (!commandResult.a)
			{
				if (typedChar == '(' || typedChar == '<' || typedChar == '[')
				{
					pending.Owner.a = true;
					pending.Marker = typedChar;
				}
			}
		}

		// RaiseFurtherReturnKeyAndTabKeyCommandHandlers is returned only when a pending command
		// exists and its Owner.a is set.
		return new CommitResult(true, pending != null && pending.Owner.a ? CommitBehavior.RaiseFurtherReturnKeyAndTabKeyCommandHandlers : CommitBehavior.None);
	}

	/// <summary>
	/// Shows a popup through the view's "completion" space reservation manager. Open subscribes to
	/// AgentChanged on its first call and adds a new agent on each call. OnAgentChanged calls Close
	/// when that agent is removed from outside, and Dispose unsubscribes.
	/// </summary>
	public class CompletionPresenter : ICompletionPresenter, IDisposable
	{
		private readonly ITextView _View;
		private readonly CodeWindowSource _Service;

		public event EventHandler<CompletionFilterChangedEventArgs> FiltersChanged;
		public event EventHandler<CompletionItemSelectedEventArgs> CompletionItemSelected;
		public event EventHandler<CompletionItemEventArgs> CommitRequested;
		public event EventHandler<CompletionClosedEventArgs> CompletionClosed;

		public void Close()
		{
			// Removing the agent raises AgentChanged with a null new agent, so the handler is
			// detached while it is removed to avoid calling Close again, and then attached again
			// for the next session's agent.
			if (_Agent != null && _SpaceManager != null)
			{
				_SpaceManager.AgentChanged -= OnAgentChanged;
				_SpaceManager.RemoveAgent(_Agent);
				_SpaceManager.AgentChanged += OnAgentChanged;
				_Agent = null;
			}
		}

		public void Dispose()
		{
			if (_SpaceManager != null)
			{
				_SpaceManager.AgentChanged -= OnAgentChanged;
			}
		}
		
		public void Open(IAsyncCompletionSession session, CompletionPresentationViewModel data)
		{
			// The manager is fetched only when the view is an IWpfTextView.
			if (_SpaceManager == null)
			{
				if (_View is IWpfTextView v2)
				{
					ISpaceReservationManager manager = v2.GetSpaceReservationManager("completion");
					manager.AgentChanged += OnAgentChanged;
					_SpaceManager = manager;
				}
			}

			// The popup is a 100-wide ListBox of three fixed strings. The view model supplies only
			// the applicable span.
			_Agent = _SpaceManager.CreatePopupAgent(data.ApplicableToSpan, PopupStyles.None, new ListBox { Width = 100, 
				ItemsSource = new string[] { "item1", "item2", "item3" }, Focusable = false });

			_SpaceManager.AddAgent(_Agent);
		}

		void OnAgentChanged(object sender, SpaceReservationAgentChangedEventArgs e)
		{
			// Reacts only when this presenter's own agent is removed and no other agent replaces
			// it.
			if (e.NewAgent == null && e.OldAgent == _Agent)
				Close();
		}

		public void Update(IAsyncCompletionSession session, CompletionPresentationViewModel data)
		{
		}

		public CompletionPresenter(ITextView view, CodeWindowSource service, ITextBuffer buffer, IVsEditorAdaptersFactoryService viewAdapter)
		{
			_View = view;
			_Service = service;
		}
		ISpaceReservationAgent _Agent;
		ISpaceReservationManager _SpaceManager;
	}

	/// <summary>
	/// Converts language-service icons into editor ImageElements and adds each image-library entry
	/// only once per ImageKey.
	/// </summary>
	class ImageCache
	{
		public ImageCache(ILanguageServiceImageList imageList)
		{
			_Cache = new Dictionary<ImageKey, IImageHandle>();
			_ImageList = imageList;
			_Library = ImageLibrary.Default;
		}

		public ImageElement CreateImageElement(ImageKey id)
		{
			if (id == ImageKey.None)
				return null;

			IImageHandle handle;
			// The lock covers both lookup and insertion because the dictionary is shared through
			// the completion host.
			lock (_Cache)
			{
				// Null handles are cached as well, so a key that yields no bitmap is not converted
				// again.
				if (!_Cache.TryGetValue(id, out handle))
				{
					System.Drawing.Image source = _ImageList?.ToWinformsBitmap(id);
					if (source != null)
						handle = _Library.AddCustomImage(WPFTools.ToWPFImage(source), false);
					_Cache[id] = handle;
				}
			}
			if(handle == null)
				return null;
			// The library handle's moniker becomes the ImageId, and the string names the icon by
			// its key.
			return new ImageElement(Microsoft.VisualStudio.Core.Imaging.ImageIdExtensions.ToImageId(handle.Moniker), $"VisualGDB.CodeCompletion.Icon.{id}");
		}

		readonly ILanguageServiceImageList _ImageList;
		readonly ImageLibrary _Library;
		Dictionary<ImageKey, IImageHandle> _Cache;
	}

	/// <summary>
	/// StartPosition and EndPosition are absolute buffer offsets, while the columns are relative to
	/// Line's start, so Line must come from the same snapshot as the positions. Example: Line
	/// starting at 100 with positions 104 and 107 gives StartColumn 4, EndColumn 7 and Length 3.
	/// </summary>
	public struct SourceLineSpan
	{
		public int StartPosition;
		public int EndPosition;
		public ITextSnapshotLine Line;

		public int LineNumber => Line.LineNumber;
		public int EndColumn => EndPosition - Line.Start.Position;
		public int StartColumn => StartPosition - Line.Start.Position;
		public int Length => EndPosition - StartPosition;

		public override string ToString()
		{
			string line = Line.GetText();
			// Marks the span with angle brackets for log messages, for example "x = ab<cde>f".
			return line.Substring(0, StartColumn) + "<" + line.Substring(StartColumn, EndColumn - StartColumn) + ">" + line.Substring(EndColumn);
		}

		public SourceCoordinates ToSourceCoordinates() => new SourceCoordinates(LineNumber, StartColumn);
	}

	/// <summary>
	/// Exposes the view's buffer to the parsing side in line/character coordinates. Snapshot is
	/// read again on every access, so each call sees the buffer as it is at that moment.
	/// </summary>
	class TextViewAdapter : ITextSource, IPositionMapper, ISourceNavigator, ISourceRangeProvider, ISourceTextAccess, ISourceEditor
	{
		private ITextView _View;
		private readonly CodeWindowSource _Owner;

		public TextViewAdapter(ITextView view, CodeWindowSource owner)
		{
			_View = view;
			_Owner = owner;
		}

		ITextSnapshot Snapshot => _View.TextSnapshot;

		public SourceCoordinates CaretCoordinates
		{
			get
			{
				var position = _View.Caret.Position.BufferPosition;
				var line = position.GetContainingLine();
				return new SourceCoordinates(line.LineNumber, position.Position - line.Start.Position);
			}
			set
			{
				var position = _View.TextSnapshot.GetLineFromLineNumber(value.Line).Start.Add(value.CharOffset);
				_View.Caret.MoveTo(position);
			}
		}

		public SourceCoordinates GetCaretCoordinates() => CaretCoordinates;

		public int LineCount => Snapshot.LineCount;

		public SourceCoordinates GetCoordinatesAt(int pos)
		{
			var line = Snapshot.GetLineFromPosition(pos);
			return new SourceCoordinates(line.LineNumber, pos - line.Start.Position);
		}

		public int GetLineLength(int lineIndex)
		{
			var line = Snapshot.GetLineFromLineNumber(lineIndex);
			return line.Length;
		}

		public string GetTextInRange(SourceRange range, bool throwOnOutOfRange = true)
		{
			try
			{
				var snapshot = Snapshot;
				var exclLine = range.ExclusiveEnd.Line;
				if(exclLine < 0 || exclLine == int.MaxValue)
				{
					if (snapshot.LineCount == 0)
						return "";
					exclLine = snapshot.LineCount - 1;
				}
				var exclOffset = range.ExclusiveEnd.CharOffset;
				if(exclOffset < 0 || exclOffset == int.MaxValue)
					exclOffset = snapshot.GetLineFromLineNumber(exclLine).Length;
				var start = GetCharIndex(range.InclusiveStart);
				var end = GetCharIndex(new SourceCoordinates(exclLine, exclOffset));
				return _View.TextSnapshot.GetText(start, end - start);
			}
			catch (Exception) when (!throwOnOutOfRange)
			{
				// Failures are swallowed only when throwOnOutOfRange is false.
				return "";
			}
		}

		public TokenSpan GetTokenInfo(SourceCoordinates pos)
		{
			// A negative offset asks for the line's starting state instead of a token, returned
			// with an empty 0..0 span.
			if (pos.CharOffset < 0)
				return new TokenSpan(_Owner.GetLineState(pos.Line), 0, 0);
			var tokenInfo = _Owner.GetTokenInfo(pos.Line, pos.CharOffset);
			return new TokenSpan(tokenInfo.Token, tokenInfo.StartIndex, tokenInfo.EndIndex);
		}

		public int GetCharIndex(SourceCoordinates coords)
		{
			// The offset is added without checking it against the line length.
			return Snapshot.GetLineFromLineNumber(coords.Line).Start.Position + coords.CharOffset;
		}

		public void ReplaceRange(SourceRange range, string text)
		{
			int start = GetCharIndex(range.InclusiveStart);
			int end = GetCharIndex(range.ExclusiveEnd);
			_View.TextBuffer.Replace(new Span(start, end - start), text);
		}
	}

	/// <summary>
	/// Per-session state, stored in the editor session's properties under its own type and also
	/// published as the owner's SessionInfo. It holds a SuppressTopLevelBarChanges lock from
	/// construction until the session commits or is dismissed. selectedIndex stays -1 until
	/// UpdateCompletionListAsync sets it.
	/// </summary>
	private class CompletionSession : CodeWindowSource.SessionHolder
	{
		public readonly CompletionSessionData result;
		public readonly TextViewAdapter textView;
		public readonly IAsyncCompletionSession session;
		public readonly ICategoryFilterButton[] filterButtons;
		readonly Dictionary<string, ICategoryFilterButton> _CategoryByName;
		public SourceLineSpan span;
		CodeWindowSource _Owner;
		IDisposable _SelectionLock;
		public readonly SuggestionFilterState filterState;
		public readonly SourceCoordinates triggerCoordinates;

		public bool IsActive
		{
			get; private set;
		} = true;
		public int selectedIndex = -1;

		public CompletionSession(IAsyncCompletionSession session, CompletionSessionData result, SourceLineSpan span, CodeWindowSource owner, CompletionHost host, TextViewAdapter textView, SuggestionFilterState filterState, SourceCoordinates triggerCoordinates)
		{
			this.session = session;
			this.result = result;
			this.textView = textView;
			this.filterState = filterState;
			this.triggerCoordinates = triggerCoordinates;
			filterButtons = result.GetCategoriesForToolbar(true);
			_CategoryByName = filterButtons.EnsureNotNull().ToOverridingDictionary(c => c.Text);
			this.span = span;
			session.Dismissed += OnSessionDismissed;
			session.ItemCommitted += OnItemCommitted;
			_Owner = owner;
			owner.SessionInfo = this;
			_SelectionLock = host?.Language?.SuppressTopLevelBarChanges();
		}

		void Unlock()
		{
			// Called from both the commit handler and the dismissal handler.
			DisposableHelper.DisposeAndNull(ref _SelectionLock);
			IsActive = false;

			//_Owner is reused between sessions, so this is a safety check to avoid unbinding it from a new session
			Interlocked.CompareExchange<CodeWindowSource.SessionHolder>(ref _Owner.SessionInfo, null, this);
		}

		void OnItemCommitted(object sender, CompletionItemEventArgs e)
		{
			Unlock();
		}

		void OnSessionDismissed(object sender, EventArgs e)
		{
			Unlock();
		}

		public static CompletionSession GetSession(IAsyncCompletionSession session)
		{
			session.Properties.TryGetProperty(typeof(CompletionSession), out CompletionSession result);
			return result;
		}

		public string GetSearchText()
		{
			// Returns the text from the span start to the caret with all leading ':' removed, or
			// an empty string when the caret has moved left of the start. Example: a start of 50,
			// a caret at 53 and the text "::a" give "a".
			var caret = session.TextView.Selection.Start.Position;
			if (caret.Position < span.StartPosition)
				return "";
			return caret.Snapshot.GetText(span.StartPosition, caret.Position - span.StartPosition)?.TrimStart(':');
		}

		public void Attach()
		{
			// This must run before GetSession can find this object.
			session.Properties[typeof(CompletionSession)] = this;
		}

		internal void SetFilterChecked(string name, bool visibility)
		{
			// Names with no matching button are ignored.
			if (_CategoryByName.TryGetValue(name, out var toolbarButton))
				toolbarButton.IsChecked = visibility;
		}
	}
}
