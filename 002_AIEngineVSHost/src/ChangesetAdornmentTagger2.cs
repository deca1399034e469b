/*
 * Shows a changeset's pending edits inside a text view and lets the user navigate, accept or
 * revert them. The outer tagger hooks view layout and buffer changes and hands them to the current
 * LineAdornmentSession, which it creates through CreateChangesetAdornments. Each session keeps one
 * LineState slot per buffer line. Rebuild fills those slots with insertion, deletion-block and
 * replacement edits, and ApplyChange keeps them aligned as the text changes. Unresolved edits show
 * up as struck-through inter-line and intra-line tags, background rectangles on the adornment
 * layer, and blocks on a scroll-bar overlay. NavigationBarModel walks the edits in the stored
 * array order and accepts or undoes the ones under the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.Core.Settings;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.Extensions;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Tools;
using DravidorDevGUI.Editor;
using DravidorDevTools.Editor.Coordinates;
using DravidorDevTools.Tools;
using VisualGDB.VSPackage;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;

/// <summary>
/// Serves two tag types from the same session state. Buffer and layout handlers are installed as
/// soon as it is constructed, and Dispose removes them.
/// </summary>
internal class ChangesetAdornmentTagger2 : ITagger<InterLineAdornmentTag>, ITagger<IntraTextAdornmentTag>, IDisposable
{
	private IWpfTextView _view;
	private ITextBuffer _buffer;
	private readonly ChangesetAdornmentTagger _mgr;
	private ISpaceReservationManager _spaceManager;
	private IAdornmentLayer _adornmentLayer;
	/// <summary>
	/// The single active session. Null when no changeset is shown, and then both GetTags methods
	/// return nothing and the buffer and layout handlers do nothing.
	/// </summary>
	private LineAdornmentSession CurrentAdornments;
	/// <summary>
	/// Cached after the first successful read. It stays unset while no package instance is
	/// available, so later reads try again.
	/// </summary>
	private FontAndColorInfo? _fontAndColors;
	private bool _isEventHandlerInstalled;

	public FontAndColorInfo FontAndColors
	{
		// When no package instance exists, the getter returns a default value without caching it.
		// Tags built in that state get a null typeface, which the tag classes handle by falling
		// back to defaults.
		get
		{
			if (!_fontAndColors.HasValue)
			{
				VisualGDBPackageCommon package = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
				if (package == null)
					return default(FontAndColorInfo);
				_fontAndColors = package.FontsAndColorsReader.b_2();
			}
			return _fontAndColors.Value;
		}
	}

	public ChangesetAdornmentTagger2(IWpfTextView view, ITextBuffer buff, ChangesetAdornmentTagger mgr)
	{
		this._view = view;
		this._buffer = buff;
		this._mgr = mgr;
		// The space reservation manager and the adornment layer are looked up under the same name,
		// so the view must define a layer with that name.
		_spaceManager = view.GetSpaceReservationManager("VisualGDBChangeset Presenter");
		_adornmentLayer = view.GetAdornmentLayer("VisualGDBChangeset Presenter");
		IsEventHandlerInstalled = true;
	}

	/// <summary>
	/// Reports each buffer change to the session as a start, an old end and a new end in
	/// line/column form. It does nothing until a session has run Rebuild and set IsDirty.
	/// </summary>
	private void _buffer_Changed(object sender, TextContentChangedEventArgs e)
	{
		if (CurrentAdornments?.IsDirty != true)
			return;

		// The changes are processed from last to first. That way each change's Before-snapshot
		// start is still valid in the line slots the session holds while it applies them.
		foreach (ITextChange change in e.Changes.Reverse())
		{
			SourceRange originalSourceSpan = CoordinateConverter.ToSourceRange(new SnapshotSpan(e.Before, change.OldSpan));
			SourceRange modifiedSourceSpan = CoordinateConverter.ToSourceRange(new SnapshotSpan(e.After, change.NewSpan));
			// After-snapshot coordinates are shifted by the earlier changes, which are applied
			// later, so the new end is measured from the original start by the new text's extent.
			SourceCoordinates start = originalSourceSpan.InclusiveStart;
			SourceCoordinates newEnd = modifiedSourceSpan.IsSameLine
				? new SourceCoordinates(start.Line, start.CharOffset + change.NewLength)
				: new SourceCoordinates(start.Line + modifiedSourceSpan.ExclusiveEnd.Line - modifiedSourceSpan.InclusiveStart.Line, modifiedSourceSpan.ExclusiveEnd.CharOffset);
			CurrentAdornments?.ApplyChange(new TextChangeInfo(start, originalSourceSpan.ExclusiveEnd, newEnd));
		}
	}

	/// <summary>
	/// Adds rectangle adornments only for lines the view has just formatted. RebuildAllAdornments
	/// handles the lines that are already visible.
	/// </summary>
	private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
	{
		foreach (ITextViewLine line in e.NewOrReformattedLines)
		{
			HandleNewLine(line);
		}
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

	public void Dispose()
	{
		IsEventHandlerInstalled = false;
	}

	/// <summary>
	/// Write-only switch that subscribes or unsubscribes the two handlers. The equality check keeps
	/// repeated sets from subscribing twice or unsubscribing handlers that were never added.
	/// </summary>
	bool IsEventHandlerInstalled
	{
		set
		{
			if (_isEventHandlerInstalled == value)
				return;

			_isEventHandlerInstalled = value;
			if (value)
			{
				_view.LayoutChanged += OnLayoutChanged;
				_buffer.Changed += _buffer_Changed;
			}
			else
			{
				_view.LayoutChanged -= OnLayoutChanged;
				_buffer.Changed -= _buffer_Changed;
			}
		}
	}

	/// <summary>
	/// Converts each requested span to a line range and asks the session for insertion tags on
	/// every line in it. The loop includes the end line, so a span ending at a line start also
	/// covers that line.
	/// </summary>
	IEnumerable<ITagSpan<InterLineAdornmentTag>> ITagger<InterLineAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0 || CurrentAdornments == null)
			return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();

		List<ITagSpan<InterLineAdornmentTag>> renderers = new List<ITagSpan<InterLineAdornmentTag>>();
		foreach (SnapshotSpan span in spans)
		{
			SourceRange sourceSpan = CoordinateConverter.ToSourceRange(span);
			for (int i = sourceSpan.InclusiveStart.Line; i <= sourceSpan.ExclusiveEnd.Line; i++)
				CurrentAdornments?.GetInterLineTags(i, renderers);
		}

		return renderers;
	}

	/// <summary>
	/// Same line walk as the inter-line getter, but it collects zero-length intra-line tags for
	/// pure deletions within a line.
	/// </summary>
	IEnumerable<ITagSpan<IntraTextAdornmentTag>> ITagger<IntraTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0 || CurrentAdornments == null)
			return Enumerable.Empty<ITagSpan<IntraTextAdornmentTag>>();

		List<ITagSpan<IntraTextAdornmentTag>> results = new List<ITagSpan<IntraTextAdornmentTag>>();
		foreach (SnapshotSpan span in spans)
		{
			SourceRange sourceSpan = CoordinateConverter.ToSourceRange(span);
			for (int i = sourceSpan.InclusiveStart.Line; i <= sourceSpan.ExclusiveEnd.Line; i++)
				CurrentAdornments?.GetIntraLineTags(i, results);
		}
		return results;
	}

	public SourceCoordinates GetCaretPosition()
	{
		return CoordinateConverter.ToSourceCoordinates(_view.Caret.Position.BufferPosition);
	}

	/// <summary>
	/// The selection can be made backwards, so the range is put into ascending order. Callers can
	/// then compare its start and end as given.
	/// </summary>
	public SourceRange GetSelectedRange()
	{
		SourceCoordinates start = CoordinateConverter.ToSourceCoordinates(_view.Selection.Start.Position);
		SourceCoordinates end = CoordinateConverter.ToSourceCoordinates(_view.Selection.End.Position);
		return new SourceRange(start, end).OrderAscending();
	}

	/// <summary>
	/// Clears every rectangle and adds them again for the lines now visible. A failure there is
	/// logged and does not stop the TagsChanged event, which covers the whole snapshot so both tag
	/// getters run again.
	/// </summary>
	private void RebuildAllAdornments()
	{
		_adornmentLayer.RemoveAllAdornments();
		try
		{
			foreach (ITextViewLine line in _view.TextViewLines)
				HandleNewLine(line);
		}
		catch (Exception ex)
		{
			Diagnostics2.e2.c(ex, "failed to rebuild changeset adornments");
		}

		ITextSnapshot snapshot = _view.TextSnapshot;
		TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
	}

	private void HandleNewLine(ITextViewLine line)
	{
		// The snapshot line number is passed as the index into the session's line slots.
		CurrentAdornments?.AddLineAdornment(line, line.Start.GetContainingLine().LineNumber);
	}

	/// <summary>
	/// Disposing the previous session first makes it clear CurrentAdornments, unhook the handlers
	/// and wipe its adornments. Only after that does the new session become current and the
	/// handlers get installed again.
	/// </summary>
	public LineAdornmentSession CreateChangesetAdornments(ChangesetModel changeset, ChangeReviewContext context)
	{
		CurrentAdornments?.Dispose();
		IOutliningManager outliningManager = _mgr.OutliningManager?.GetOutliningManager(_view);
		LineAdornmentSession session = CurrentAdornments = new LineAdornmentSession(this, changeset, context, outliningManager);
		IsEventHandlerInstalled = true;
		return session;
	}


	/// <summary>
	/// Holds the per-line review state for one changeset, along with the status bar, the navigation
	/// model and the scroll-bar overlay it puts into the view's margins.
	/// </summary>
	public class LineAdornmentSession : IDisposable
	{
		private ChangesetAdornmentTagger2 _owner;
		private readonly ChangesetModel _lineModifier;
		private readonly ChangeReviewContext _reviewContext;
		private readonly IOutliningManager _outliningManager;
		private readonly int _tabSize;
		private NavigationBarModel _changesetRelay;
		private ChangesetMargin _statusBarPane;
		private ChangesetMargin _lineStatusMargin;
		private ScrollBarOverlayElement _scrollBarOverlay;
		private System.Windows.Controls.Grid _statusBar;
		private UIElement _statusBarTitlePart;
		private UIElement _statusBarCalibrationPart;
		/// <summary>
		/// Every edit created by Rebuild, in block order. Navigation and RevertEdits depend on this
		/// order to stop scanning early and to step to the next edit.
		/// </summary>
		private EditBase[] _edits;
		/// <summary>
		/// Cleared by ApplyChange. Once cleared, LineState.Index values are stale until
		/// UpdateLineIndices runs again.
		/// </summary>
		private bool _lineIndicesValid;
		private ITextDocument mDocument;
		/// <summary>
		/// Bumped on each recount of collapsed regions. LineState values stamped with an older
		/// number report zero collapsed lines, so stale entries never have to be cleared.
		/// </summary>
		private int _cachedCollapsedRegionGeneration;
		private int _cachedCollapsedLineCount;
		/// <summary>
		/// Bumped whenever the overlay must be redrawn, and exposed as
		/// ChangesetHighlighter.Generation.
		/// </summary>
		private int _cachedOutliningGeneration;
		private ColoredTextBlockBrushes _popupBrushes;

		/// <summary>
		/// Becomes true only in Rebuild. Before that, text changes are ignored because there are no
		/// edits to move.
		/// </summary>
		public bool IsDirty { get; private set; }

		public event Action<EditorCommand> LinesChanged;
		public event Action<EditorCommand> BlockChanged;

		private void OnLinesChanged(EditorCommand command)
		{
			LinesChanged?.Invoke(command);
		}

		private void OnBlockChanged(EditorCommand command)
		{
			BlockChanged?.Invoke(command);
		}

		/// <summary>
		/// One slot per buffer line, in line order. Slots stay null until a line needs state, so
		/// TryGet and the ?? patterns treat a null slot as a line without edits.
		/// </summary>
		private List<LineState> _linesTagged = new List<LineState>();
		private bool _isCollapsedRegionCacheDirty = true;

		public LineAdornmentSession(ChangesetAdornmentTagger2 owner, ChangesetModel lineModifier, ChangeReviewContext reviewContext, IOutliningManager outliningManager)
		{
			this._owner = owner;
			this._lineModifier = lineModifier;
			_reviewContext = reviewContext;
			_outliningManager = outliningManager;
			_tabSize = _owner._view.Options.GetOptionValue<int>(DefaultOptions.TabSizeOptionId);
			// Fills the slot list with lineModifier.f1.b() null entries so that indices line up
			// with buffer lines from the start.
			this._linesTagged.AddRange(new LineState[lineModifier.f1.b()]);

			if (_owner._view.TextBuffer.Properties.TryGetProperty<ITextDocument>(typeof(ITextDocument), out ITextDocument doc))
			{
				mDocument = doc;
				mDocument.FileActionOccurred += _doc_FileActionOccurred;
			}
			_changesetRelay = new NavigationBarModel(this);
			// The status bar is built only when the view carries a ChangesetBarMarginProvider
			// margin. Its four columns hold the title part (0), a star-sized filler (1), the
			// navigation bar (2) and the calibration part (3).
			if (owner._view.Properties.TryGetProperty(typeof(ChangesetBarMarginProvider), out _statusBarPane))
			{
				var statusBar = new System.Windows.Controls.Grid();
				statusBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = GridLength.Auto });
				statusBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
				statusBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = GridLength.Auto });
				statusBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = GridLength.Auto });
				_statusBar = statusBar;
				RebuildStatusBar(_reviewContext.e_2());
				var navBar = new ChangesetNavigationBar(_changesetRelay, true);
				navBar.SetValue(System.Windows.Controls.Grid.ColumnProperty, 2);
				statusBar.Children.Add(navBar);
				_statusBarPane.ApplyTheme();
				_statusBarPane.Content = new System.Windows.Controls.UserControl
				{
					Content = _statusBar,
					Style = _statusBarPane.TryFindResource("DockedTopBar") as Style
				};
				reviewContext.a_2(DisplaySettings_SettingChanged);
			}

			// The scroll-bar overlay needs both an outlining manager and the line-status margin.
			// Without either one, no overlay is created and _scrollBarOverlay stays null.
			if ((_outliningManager != null) && owner._view.Properties.TryGetProperty(typeof(ChangesetLineStatusMarginProvider), out _lineStatusMargin))
			{
				_outliningManager.RegionsChanged += _outliningManager_RegionsChanged;
				_outliningManager.RegionsCollapsed += _outliningManager_RegionsCollapsed;
				_outliningManager.RegionsExpanded += _outliningManager_RegionsExpanded;
				IVisualScrollBarOverlayModel provider = ScrollBarOverlayAdapter.Wrap<OverlayBlockType>(new ChangesetHighlighter(this), new AdvancedScrollBar.DiffOverlayAttributeManager(PopupServices.b4().ThemingEngine.CommonColors));
				_lineStatusMargin.ApplyTheme();
				_lineStatusMargin.Content = _scrollBarOverlay = new ScrollBarOverlayElement(provider, CalculateLineCountWithDifferences);
			}
		}

		/// <summary>
		/// Gives the overlay its total row count: the tagged lines plus one viewport of lines,
		/// minus the lines hidden in collapsed regions. Example: 200 lines, a 600-pixel viewport
		/// with 15-pixel lines (40 rows) and 30 collapsed lines give 210. Any exception gives a
		/// fixed 100.
		/// </summary>
		private int CalculateLineCountWithDifferences()
		{
			try
			{
				UpdateCachedCollapsedRegion();
				ITextView view = _owner._view;
				int viewportLineCount = (int)Math.Round(view.ViewportHeight / view.LineHeight);
				return _linesTagged.Count + viewportLineCount - _cachedCollapsedLineCount;
			}
			catch
			{
				return 100;
			}
		}

		private void _outliningManager_RegionsExpanded(object sender, RegionsExpandedEventArgs e)
		{
			UpdateData();
		}

		private void _outliningManager_RegionsCollapsed(object sender, RegionsCollapsedEventArgs e)
		{
			UpdateData();
		}

		private void _outliningManager_RegionsChanged(object sender, RegionsChangedEventArgs e)
		{
			UpdateData();
		}

		/// <summary>
		/// Called for every outlining event. It marks the collapsed-line cache as stale and redraws
		/// the overlay, which recounts through CalculateLineCountWithDifferences.
		/// </summary>
		private void UpdateData()
		{
			_isCollapsedRegionCacheDirty = true;
			RecalculateGraphicalRepresentation();
		}

		/// <summary>
		/// Recounts collapsed regions only when the cache is marked stale. The stale flag is
		/// cleared before the work starts, so an exception midway leaves the old totals in place
		/// and no retry happens until the next outlining event.
		/// </summary>
		private void UpdateCachedCollapsedRegion()
		{
			if (!_isCollapsedRegionCacheDirty || (_outliningManager == null))
			{
				return;
			}

			_isCollapsedRegionCacheDirty = false;

			try
			{
				_cachedCollapsedRegionGeneration++;

				int cachedCollapsedLineCount = 0;
				ITextSnapshot snapshot = _owner._view.TextBuffer.CurrentSnapshot;

				foreach (ICollapsed collapsed in _outliningManager.GetCollapsedRegions(new SnapshotSpan(snapshot, new Span(0, snapshot.Length))).EnsureNotNull())
				{
					SnapshotPoint start = collapsed.Extent.GetStartPoint(snapshot);
					SnapshotPoint end = collapsed.Extent.GetEndPoint(snapshot);

					SourceCoordinates sourceStart = CoordinateConverter.ToSourceCoordinates(start);
					int collapsedLineLength = CoordinateConverter.ToSourceCoordinates(end).Line - sourceStart.Line;

					cachedCollapsedLineCount += collapsedLineLength;

					var rec = (_linesTagged[sourceStart.Line] ?? (_linesTagged[sourceStart.Line] = new LineState()));
					rec.SetCollapsedLineCount(_cachedCollapsedRegionGeneration, collapsedLineLength);
				}

				_cachedCollapsedLineCount = cachedCollapsedLineCount;
			}
			catch (Exception ex)
			{
				Diagnostics2.m.c(ex, "failed to update collapsed regions");
			}
		}

		/// <summary>
		/// Acts only after the document is saved. The user's yes/no/ask preference is resolved (and
		/// stored when the dialog says so), and a Yes answer sends CommandTarget.b through the
		/// navigation model.
		/// </summary>
		private void _doc_FileActionOccurred(object sender, TextDocumentFileActionEventArgs e)
		{
			if (e.FileActionType == FileActionTypes.ContentSavedToDisk)
			{
				ReviewPreferenceSource<AIEngineVSHost.ChangeReviewPreferences> pref = _owner._mgr.ReviewPreferences;
				if (pref != null && pref.a_4() != null)
				{
					YesNoAsk confirm = pref.a_4().ConfirmAllOnSave;
					if (PopupServices.b4().MessageBoxes.ResolveYesNoAsk(ref confirm, "Do you want to confirm all suggested edits when saving files?"))
					{
						_owner._mgr.ReviewPreferences.c_2_2().ConfirmAllOnSave = confirm;
						_owner._mgr.ReviewPreferences.b_2_2();
					}

					if (confirm == YesNoAsk.Yes)
						_changesetRelay.ExecuteCommand(CommandTarget.b);
				}
			}
		}

		/// <summary>
		/// Takes out the previous title and calibration elements before placing the new ones in
		/// columns 0 and 3. Parts that are not UIElements are left out.
		/// </summary>
		private void RebuildStatusBar(PaneContent part)
		{
			if (_statusBarTitlePart != null)
				_statusBar.Children.Remove(_statusBarTitlePart);
			if (_statusBarCalibrationPart != null)
				_statusBar.Children.Remove(_statusBarCalibrationPart);

			_statusBarTitlePart = part.a as UIElement;
			if (_statusBarTitlePart != null)
			{
				_statusBar.Children.Add(_statusBarTitlePart);
				_statusBarTitlePart.SetValue(System.Windows.Controls.Grid.ColumnProperty, 0);
			}
			_statusBarCalibrationPart = part.b as UIElement;
			if (_statusBarCalibrationPart != null)
			{
				_statusBar.Children.Add(_statusBarCalibrationPart);
				_statusBarCalibrationPart.SetValue(System.Windows.Controls.Grid.ColumnProperty, 3);
			}
		}

		private void DisplaySettings_SettingChanged(object sender, EventArgs e)
		{
			RebuildStatusBar(_reviewContext.e_2());
		}

		/// <summary>
		/// Removes every subscription this session made and empties both margins. Only if this is
		/// still the owner's current session does it detach from the owner and clear the
		/// adornments. That check stops a disposed old session from wiping the one replacing it.
		/// </summary>
		public void Dispose()
		{
			if (mDocument != null)
			{
				mDocument.FileActionOccurred -= _doc_FileActionOccurred;
			}

			if (_outliningManager != null)
			{
				_outliningManager.RegionsChanged -= _outliningManager_RegionsChanged;
				_outliningManager.RegionsCollapsed -= _outliningManager_RegionsCollapsed;
				_outliningManager.RegionsExpanded -= _outliningManager_RegionsExpanded;
			}

			if (_lineStatusMargin != null)
				_lineStatusMargin.Content = null;

			if (_reviewContext != null)
				_reviewContext.h_2(DisplaySettings_SettingChanged);

			// Passing default(PaneContent) makes RebuildStatusBar remove the current parts without
			// adding new ones.
			RebuildStatusBar(default(PaneContent));
			if (_statusBarPane?.Content != null)
				_statusBarPane.Content = null;

			if (_owner.CurrentAdornments == this)
			{
				_owner.CurrentAdornments = null;
				_owner.IsEventHandlerInstalled = false;
				_owner.RebuildAllAdornments();
			}
		}

		private void RecalculateGraphicalRepresentation()
		{
			_cachedOutliningGeneration++;
			_scrollBarOverlay?.InvalidateVisual();
		}

		/// <summary>
		/// Creates a line's state on first use, so later code can attach edits to any line without
		/// null checks.
		/// </summary>
		private LineState EnsureLineAdornments(int lineNumber)
		{
			return (this._linesTagged[lineNumber] ?? (this._linesTagged[lineNumber] = new LineState()));
		}

		/// <summary>
		/// Turns the changeset blocks into edits attached to line slots. It then sets IsDirty so
		/// buffer changes start moving them, and redraws everything.
		/// </summary>
		public void Rebuild()
		{
			List<EditBase> edits = new List<EditBase>();
			ChangesetEdit revision = default;
			foreach (ChangesetBlock block in _lineModifier.j)
			{
				block.m_2_2_2();
				if (block is ChangesetInsertionBlock insertion)
				{
					ChangeSpan span = insertion.b;
					if (span.j != 0)
					{
						string[] lines = _lineModifier.e.g.Slice(span.e, span.j).ArraySelect(FormatSourceLine);
						EditBase.InsertionEdit edit = new EditBase.InsertionEdit(insertion, lines, this);
						if (span.h > 0)
							EnsureLineAdornments(span.h - 1).AddEdit(edit, false);
						else
							EnsureLineAdornments(span.h).AddEdit(edit, true);
						edits.Add(edit);
					}

					// A positive span.f marks span.f buffer lines starting at span.h as one block.
					// Every line in the block points to the same DeletionEdit, whose start and end
					// are the first and the span.a() - 1 line.
					if (span.f > 0)
					{
						EditBase.DeletionEdit deletion = new EditBase.DeletionEdit(insertion, EnsureLineAdornments(span.h), EnsureLineAdornments(span.a() - 1), this);
						edits.Add(deletion);
						for (int i = 0; i < span.f; i++)
							EnsureLineAdornments(span.h + i).Block = deletion;
					}
				}
				else if (block is ChangesetLine changesetLine)
				{
					LineState state = EnsureLineAdornments(changesetLine.m);
					state.ChangedLine = changesetLine;
					foreach (ChangesetLine.f change in changesetLine.e)
					{
						// A change that change.d turns into a revision goes to AddRevision. Any
						// other change becomes a ReplacementEdit carrying the span.j characters at
						// span.e of source line changesetLine.g, or null text when span.j is 0.
						if (change.d(ref revision))
						{
							state.AddRevision(revision);
						}
						else
						{
							ChangeSpan span = change.a;
							string newText = null;
							if (span.j != 0)
								newText = _lineModifier.e.g[changesetLine.g].a(_lineModifier.e.e, TextFormatKind.Original).Substring(span.e, span.j);
							EditBase.ReplacementEdit edit = new EditBase.ReplacementEdit(change, newText, state, this);
							state.AddDeletion(edit);
							edits.Add(edit);
						}
					}
				}
			}

			_edits = edits.ToArray();
			IsDirty = true;
			_owner.RebuildAllAdornments();
		}

		private System.Windows.Shapes.Rectangle CreateRectangle(AdornmentKind kind, double left, double top, double width, double height)
		{
			var renderingElement = new System.Windows.Shapes.Rectangle
			{
				Fill = _owner._mgr.ChangesetStore.GetBrush(kind),
				Width = width,
				Height = height
			};
			System.Windows.Controls.Canvas.SetLeft(renderingElement, left);
			System.Windows.Controls.Canvas.SetTop(renderingElement, top);
			return renderingElement;
		}

		/// <summary>
		/// An unresolved block line gets one full-width rectangle and nothing else. Otherwise each
		/// unresolved replacement with a positive length gets a rectangle over its text bounds.
		/// Zero-length replacements are shown by GetIntraLineTags.
		/// </summary>
		public void AddLineAdornment(ITextViewLine line, int lineNumber)
		{
			LineState state = this._linesTagged.TryGet(lineNumber);

			if (state != null && state.Block?.IsEnabled == false)
			{
				var renderingElement = CreateRectangle(AdornmentKind.AddedLine, line.Left, line.Top, _owner._view.ViewportWidth, line.Height);
				SnapshotSpan span = new SnapshotSpan(line.Start, line.End);
				_owner._adornmentLayer.AddAdornment(span, this._linesTagged[lineNumber], renderingElement);
				return;
			}

			if (state?.HasDeletions == true)
			{
				foreach (EditBase.ReplacementEdit change in state.Deletions)
				{
					if (change.IsEnabled || change.Length <= 0)
						continue;

					try
					{
						// A failure for one replacement, such as an offset past the line end, is
						// logged, and the remaining replacements on the line are still drawn.
						SnapshotSpan span = new SnapshotSpan(line.Start + change.Offset, line.Start + change.Offset + change.Length);
						TextBounds bounds = line.GetNormalizedTextBounds(span).FirstOrDefault();
						// A positive Kind selects the ChangedText brush. Kind 0 selects AddedText.
						var renderingElement = CreateRectangle(bounds, change.Kind > 0 ? AdornmentKind.ChangedText : AdornmentKind.AddedText);
						this._owner._adornmentLayer.AddAdornment(span, change, renderingElement);
					}
					catch (Exception ex)
					{
						Diagnostics2.e2.c(ex, "failed to rebuild changeset adornments");
					}
				}
			}
		}

		private System.Windows.Shapes.Rectangle CreateRectangle(TextBounds bounds, AdornmentKind kind)
		{
			return CreateRectangle(kind, bounds.Left, bounds.TextTop, bounds.Width, bounds.TextHeight);
		}

		/// <summary>
		/// Builds up to two struck-through tags for unresolved insertion edits on the line: one
		/// above it and one below it. Each line is passed through tabMath.g with the view's tab
		/// size.
		/// </summary>
		internal void GetInterLineTags(int lineNumber, List<ITagSpan<InterLineAdornmentTag>> lines)
		{
			LineState state = this._linesTagged.TryGet(lineNumber);
			if (state?.InsertionBefore == null && state?.InsertionAfter == null)
				return;

			SnapshotPoint startLineSnapshotPoint = _owner._view.TextSnapshot.GetLineFromLineNumber(lineNumber).Start;
			TextFormatOptions tabMath = new TextFormatOptions(_tabSize, false);
			EditBase.InsertionEdit before = state?.InsertionBefore;
			if (before != null && !before.IsEnabled)
				lines.Add(new InterLineDiffTag(this._owner, startLineSnapshotPoint, before.Lines.ArraySelect(x => tabMath.g(x)), true));

			EditBase.InsertionEdit after = state?.InsertionAfter;
			if (after != null && !after.IsEnabled)
				lines.Add(new InterLineDiffTag(this._owner, startLineSnapshotPoint, after.Lines.ArraySelect(x => tabMath.g(x)), false));
		}

		/// <summary>
		/// Only zero-length, unresolved replacements with text become intra-line tags. They are
		/// placed at the line start plus the edit offset. The line start is looked up once, and
		/// only when needed.
		/// </summary>
		public void GetIntraLineTags(int lineNumber, List<ITagSpan<IntraTextAdornmentTag>> results)
		{
			LineState state = this._linesTagged.TryGet(lineNumber);
			SnapshotPoint? startLineSnapshotPoint = null;
			foreach (EditBase.ReplacementEdit change in (state?.Deletions).EnsureNotNull())
			{
				string text = change.NewText;
				if (text == null)
					continue;
				if (change.Length != 0)
					continue;
				if (change.IsEnabled)
					continue;

				if (startLineSnapshotPoint == null)
					startLineSnapshotPoint = _owner._view.TextSnapshot.GetLineFromLineNumber(lineNumber).Start;

				results.Add(new IntraLineDeletedTag(this._owner, startLineSnapshotPoint.Value + change.Offset, text));
			}
		}

		/// <summary>
		/// Keeps the line slots and edit offsets in step with one buffer change. When change.m()
		/// holds, only the edits on one line are shifted. Otherwise the removed range is merged
		/// away first and the inserted range is split in afterwards, both starting from change.e.
		/// </summary>
		public void ApplyChange(TextChangeInfo change)
		{
			if (!IsDirty)
				return;
			_lineIndicesValid = false;
			if (change.m())
			{
				this._linesTagged.TryGet(change.e.Line)?.ShiftEdits(change.e.CharOffset, change.c.CharOffset, change.a.CharOffset - change.c.CharOffset);
				return;
			}

			if (change.e != change.c)
				RemoveLineChange(new SourceRange(change.e, change.c));
			if (change.e != change.a)
				InsertLineChange(new SourceRange(change.e, change.a));
			RecalculateGraphicalRepresentation();
		}

		/// <summary>
		/// Writes each slot's list position into LineState.Index. Navigation and undo read Index,
		/// so they call this first whenever ApplyChange has run since the last refresh.
		/// </summary>
		private void UpdateLineIndices()
		{
			if (_lineIndicesValid)
				return;
			_lineIndicesValid = true;
			for (int i = 0; i < _linesTagged.Count; i++)
			{
				LineState line = _linesTagged[i];
				if (line != null)
					line.Index = i;
			}
		}

		/// <summary>
		/// Removes a range from the slot list. Edits inside the range are rejected, and edits that
		/// survive on the two boundary lines are merged into one replacement state for the joined
		/// line.
		/// </summary>
		private void RemoveLineChange(SourceRange range)
		{
			if (range.IsSameLine)
			{
				// Same-line removal. Edits before the start column stay, edits overlapping the
				// removed columns are rejected, and later edits move left. Removing columns 5 to 8
				// moves an edit at column 10 to column 7.
				int removedLength = range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset;
				this._linesTagged.TryGet(range.InclusiveStart.Line)?.ShiftEdits(range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset, -removedLength);
				return;
			}

			LineState firstLine = this._linesTagged.TryGet(range.InclusiveStart.Line);
			LineState lastLine = this._linesTagged.TryGet(range.ExclusiveEnd.Line);

			if ((firstLine == null) && (lastLine == null))
			{
				// When neither boundary line has a state, nothing has to be merged: the edits and
				// deletion blocks of the lines between lose their text and are rejected, and the
				// removed slots are dropped; the end line's slot moves up to the start line.
				for (int i = range.InclusiveStart.Line + 1; i < range.ExclusiveEnd.Line; i++)
				{
					LineState removedLine = this._linesTagged.TryGet(i);
					removedLine?.Block?.Reject();
					removedLine?.ClearEdits();
				}
				this._linesTagged.RemoveRange(range.InclusiveStart.Line, range.ExclusiveEnd.Line - range.InclusiveStart.Line);
				return;
			}

			var movedLine = new LineState();
			EditBase.InsertionEdit insertionBefore = firstLine?.InsertionBefore;
			if (insertionBefore != null)
				movedLine.AddEdit(insertionBefore, true);
			EditBase.InsertionEdit insertionAfter = lastLine?.InsertionAfter;
			if (insertionAfter != null)
				movedLine.AddEdit(insertionAfter, false);

			EditBase.DeletionEdit firstLineEdit = firstLine?.Block;
			// When both boundary lines lie in the same deletion block, the joined line stays in
			// it. Any reference to either old line as the block's start or end now points to the
			// joined line.
			if (firstLineEdit != null && firstLineEdit == lastLine?.Block)
			{
				movedLine.Block = firstLineEdit;
				if (firstLineEdit.StartLine == firstLine)
					firstLineEdit.StartLine = movedLine;
				if (firstLineEdit.EndLine == lastLine)
					firstLineEdit.EndLine = movedLine;
			}
			else
			{
				// The blocks differ, so the first line's block is cut to end at the joined line.
				// The last line's block becomes the joined line's block only when the first line
				// had none.
				EditBase.DeletionEdit lastLineEdit = lastLine?.Block;
				if (firstLineEdit != null)
				{
					movedLine.Block = firstLineEdit;
					if (firstLineEdit.StartLine == firstLine)
						firstLineEdit.StartLine = movedLine;
					firstLineEdit.EndLine = movedLine;
				}

				if (lastLineEdit != null)
				{
					if (firstLineEdit == null)
					{
						movedLine.Block = lastLineEdit;
						lastLineEdit.StartLine = movedLine;
						if (lastLineEdit.EndLine == lastLine)
							lastLineEdit.EndLine = movedLine;
					}
					else
					{
						// When the joined line already belongs to the first line's block, the last
						// line's block keeps going only if the line after the range is part of it.
						// That line becomes its new start. Otherwise the whole block is rejected.
						LineState nextLine = lastLineEdit.EndLine != lastLine ? this._linesTagged.TryGet(range.ExclusiveEnd.Line + 1) : null;
						if (nextLine != null && nextLine.Block == lastLineEdit)
							lastLineEdit.StartLine = nextLine;
						else
							lastLineEdit.Reject();
					}
				}

				// Any other block that touched the removed lines cannot be kept whole, so it is
				// rejected.
				for (int i = range.InclusiveStart.Line; i <= range.ExclusiveEnd.Line; i++)
				{
					EditBase.DeletionEdit editRecord = this._linesTagged.TryGet(i)?.Block;
					if ((editRecord != null) && (editRecord != firstLineEdit) && (editRecord != lastLineEdit))
					{
						editRecord.Reject();
					}
				}
			}

			// Edits on the first line from the cut column onward are rejected. Edits on the last
			// line before its cut column are rejected, and the rest move left by that column.
			firstLine?.ShiftEdits(range.InclusiveStart.CharOffset, int.MaxValue, 0);
			lastLine?.ShiftEdits(0, range.ExclusiveEnd.CharOffset, -range.ExclusiveEnd.CharOffset);

			firstLine?.MoveEdits(movedLine, 0, 0);
			lastLine?.MoveEdits(movedLine, range.InclusiveStart.CharOffset, 0);

			for (int i = range.InclusiveStart.Line + 1; i < range.ExclusiveEnd.Line; i++)
			{
				this._linesTagged.TryGet(i)?.ClearEdits();
			}

			// Removing ExclusiveEnd.Line - InclusiveStart.Line slots from the start index moves
			// the old end slot into the start position, which the joined state then replaces.
			this._linesTagged.RemoveRange(range.InclusiveStart.Line, range.ExclusiveEnd.Line - range.InclusiveStart.Line);
			this._linesTagged[range.InclusiveStart.Line] = movedLine;
		}

		/// <summary>
		/// Adds slots for new lines. When the split line has state, its trailing insertion, its
		/// deletion-block membership and the edits after the split column move to the new last
		/// line.
		/// </summary>
		private void InsertLineChange(SourceRange modifiedRange)
		{
			if (modifiedRange.IsSameLine)
			{
				// Same-line insertion. Edits at or after the column move right by the inserted
				// length, but a nonempty edit that ends exactly at the column keeps its end.
				// Inserting 3 characters at column 5 moves an edit at column 5 to column 8.
				int modifiedLength = modifiedRange.ExclusiveEnd.CharOffset - modifiedRange.InclusiveStart.CharOffset;
				this._linesTagged.TryGet(modifiedRange.InclusiveStart.Line)?.ShiftEdits(modifiedRange.InclusiveStart.CharOffset, 0, modifiedLength);
				return;
			}

			LineState firstLine = this._linesTagged.TryGet(modifiedRange.InclusiveStart.Line);
			LineState[] otherLines = new LineState[modifiedRange.ExclusiveEnd.Line - modifiedRange.InclusiveStart.Line];
			if (firstLine == null)
			{
				this._linesTagged.InsertRange(modifiedRange.InclusiveStart.Line + 1, otherLines);
				return;
			}
			LineState lastLine = otherLines[otherLines.Length - 1] = new LineState();
			if (firstLine.InsertionAfter != null)
				lastLine.AddEdit(firstLine.InsertionAfter, false);

			// Every new line inside a deletion block joins it, so the block stays contiguous. The
			// block's end moves to the last new line if it used to end on the split line.
			EditBase.DeletionEdit block = firstLine.Block;
			if (block != null)
			{
				for (int i = 0; i < otherLines.Length; i++)
					otherLines[i] = otherLines[i] ?? new LineState();
				foreach (LineState line in otherLines)
					line.Block = block;
				if (block.EndLine == firstLine)
					block.EndLine = lastLine;
			}

			// Edits starting at or after the split column move to the last line. For a split at
			// column 10 that ends at column 4, an edit at column 15 moves to column 9.
			firstLine.MoveEdits(lastLine, modifiedRange.ExclusiveEnd.CharOffset - modifiedRange.InclusiveStart.CharOffset, modifiedRange.InclusiveStart.CharOffset);

			// Edits that begin before the split column but run past it end inside the range that
			// is cleared here, so they are rejected.
			firstLine.ShiftEdits(modifiedRange.InclusiveStart.CharOffset, int.MaxValue, 0);

			this._linesTagged.InsertRange(modifiedRange.InclusiveStart.Line + 1, otherLines);
		}

		/// <summary>
		/// Writes an edit's text back into the buffer. It removes a deletion block's lines with
		/// their line breaks, re-inserts an insertion edit's lines above or below its owner line,
		/// or puts a replacement's NewText over its span. It reads LineState.Index, so indices must
		/// be current.
		/// </summary>
		private static void UndoEdit(IWpfTextView view, EditBase edit)
		{
			ITextSnapshot snap = view.TextBuffer.CurrentSnapshot;
			if (edit is EditBase.DeletionEdit deletionRec)
			{
				var firstLine = snap.GetLineFromLineNumber(deletionRec.StartLine.Index);
				var lastLine = snap.GetLineFromLineNumber(deletionRec.EndLine.Index);
				int start = firstLine.Start.Position;
				view.TextBuffer.Replace(new Span(start, lastLine.EndIncludingLineBreak.Position - start), "");
				return;
			}

			if (edit is EditBase.InsertionEdit insertionRec)
			{
				// The lines are joined without separators, so each stored line must carry its own
				// line break for the result to keep line boundaries.
				string appendedText = string.Join("", insertionRec.Lines);
				int insertionOffset = -1;
				if (insertionRec.OwnerLine?.InsertionBefore == insertionRec)
					insertionOffset = snap.GetLineFromLineNumber(insertionRec.OwnerLine.Index).Start.Position;
				else if (insertionRec.OwnerLine?.InsertionAfter == insertionRec)
					insertionOffset = snap.GetLineFromLineNumber(insertionRec.OwnerLine.Index).EndIncludingLineBreak.Position;
				// An insertion edit whose owner line no longer holds it in either slot is skipped.
				if (insertionOffset >= 0)
					view.TextBuffer.Replace(new Span(insertionOffset, 0), appendedText);
			}
			else if (edit is EditBase.ReplacementEdit replacementRec)
			{
				var lineStart = snap.GetLineFromLineNumber(replacementRec.Line.Index).Start;
				int insertionOffset = lineStart.Position + replacementRec.Offset;
				view.TextBuffer.Replace(new Span(insertionOffset, replacementRec.Length), replacementRec.NewText ?? "");
			}
		}

		public void MoveToFirstEdit()
		{
			// From before the first line, so that an edit at line 0, column 0 lies after it.
			_changesetRelay.NavigateEdit(false, new SourceCoordinates(-1, 0));
		}

		public void SetConfirmed(bool revert)
		{
			_changesetRelay.RevertEdits(revert);
		}

		public PopupContent CreatePopupRequest(int lineIndexInSourceSnapshot)
		{
			// The popup is built through the popup service invoker, not on the calling thread
			// directly.
			return PopupServices.b4().Invoker.p<DiffPopupProvider>(() => CreatePopup(lineIndexInSourceSnapshot));
		}

		private DiffPopupProvider CreatePopup(int lineIndexInSourceSnapshot)
		{
			int appliedLinesToBefore = GetApplicableLines(lineIndexInSourceSnapshot, -1, 5);
			int appliedLinesToAfter = GetApplicableLines(lineIndexInSourceSnapshot, +1, 5);

			if ((appliedLinesToBefore == 0 || appliedLinesToAfter == 0))
				return null;

			List<ChangesetLine> editedLines = new List<ChangesetLine>();
			List<SimpleDiffPopup.DiffLine> diff = new List<SimpleDiffPopup.DiffLine>();

			for (int lineIndex = lineIndexInSourceSnapshot - appliedLinesToBefore + 1; lineIndex < lineIndexInSourceSnapshot + appliedLinesToAfter; lineIndex++)
			{
				var modification = _linesTagged.TryGet(lineIndex)?.ChangedLine;
				if (modification == null)
					continue;

				editedLines.Add(modification);
			}
			if (editedLines.Count == 0)
				return null;

			// The full normalized old and new texts are built once, and their lengths are passed
			// to every per-line diff entry.
			string deleteFullText = TextNormalizer.c(xt3.j1(editedLines.Select(x => x.b(_lineModifier, true)), false));
			string insertFullText = TextNormalizer.c(xt3.j1(editedLines.Select(x => x.b(_lineModifier, false)), false));
			foreach (var line in editedLines)
			{
				string deletion = line.b(_lineModifier, true);
				string insertion = line.b(_lineModifier, false);

				diff.Add(new SimpleDiffPopup.DiffLine(line.o(deletion, true, deleteFullText.Length), line.o(insertion, false, insertFullText.Length)));
			}

			// The brush table is created on first use and reused by later popups.
			return new DiffPopupProvider(diff, _popupBrushes ?? (_popupBrushes = CreateColoredTextBlockBrushes()));
		}

		private ColoredTextBlockBrushes CreateColoredTextBlockBrushes()
		{
			// The table has 1 + Max(Removed, Added) = 3 slots; those two slots get the diff colors.
			ColoredTextBlockBrushes brushes = new ColoredTextBlockBrushes(typeof(DiffTextKind), 1 + Math.Max((int)DiffTextKind.Removed, (int)DiffTextKind.Added));
			brushes.BrushesByType[(int)DiffTextKind.Removed] = new ColoredTextBlockBrushes.BrushPair(null, new SolidColorBrush(ox.d()));
			brushes.BrushesByType[(int)DiffTextKind.Added] = new ColoredTextBlockBrushes.BrushPair(null, new SolidColorBrush(ox.o()));
			return brushes;
		}

		private int GetApplicableLines(int line, int step, int maxLines)
		{
			int count = 0;
			while (count < maxLines)
			{
				if (_linesTagged.TryGet(line)?.ChangedLine == null)
					return count;
				line += step;
				count++;
			}
			return count;
		}

		private string FormatSourceLine(ChangesetTextSource line)
		{
			return line.a(_lineModifier.e.e, TextFormatKind.Display);
		}

		/// <summary>
		/// Per-line review data: replacement edits on the line, at most one insertion edit above
		/// and one below, the deletion block the line belongs to, its current list index and its
		/// collapsed-region count.
		/// </summary>
		private class LineState
		{
			private List<EditBase.ReplacementEdit> _deletions;
			private int _collapsedLineCount;
			/// <summary>
			/// Starts at -1 so that no generation matches until SetCollapsedLineCount runs.
			/// </summary>
			private int _collapsedGeneration = -1;

			public IEnumerable<EditBase.ReplacementEdit> Deletions => _deletions.EnsureNotNull();

			public bool HasDeletions => _deletions?.Count > 0;

			public EditBase.InsertionEdit InsertionBefore { get; private set; }

			public EditBase.InsertionEdit InsertionAfter { get; private set; }

			public EditBase.DeletionEdit Block { get; set; }

			/// <summary>
			/// Stays -1 until UpdateLineIndices runs, and goes stale after any ApplyChange.
			/// </summary>
			public int Index { get; set; } = -1;

			public ChangesetLine ChangedLine { get; set; }

			/// <summary>
			/// An insertion edit is owned by one line at a time. It is cleared from the previous
			/// owner's slot on the same side before this line takes it.
			/// </summary>
			public void AddEdit(EditBase.InsertionEdit edit, bool before)
			{
				LineState previousOwner = edit.OwnerLine;
				if (previousOwner != null)
				{
					if (before)
					{
						if (previousOwner.InsertionBefore == edit)
							previousOwner.InsertionBefore = null;
					}
					else if (previousOwner.InsertionAfter == edit)
						previousOwner.InsertionAfter = null;
				}

				edit.OwnerLine = this;
				if (before)
					InsertionBefore = edit;
				else
					InsertionAfter = edit;
			}

			public void AddRevision(ChangesetEdit revision)
			{
			}

			public void AddDeletion(EditBase.ReplacementEdit edit)
			{
				if (_deletions == null)
					_deletions = new List<EditBase.ReplacementEdit>();
				_deletions.Add(edit);
			}

			/// <summary>
			/// Maps one offset through a change that covers [start, end) and shifts later text by
			/// delta. Offsets before start are kept. Offsets inside the range return -1. Offsets at
			/// or after end move by delta. keepAtStart also keeps an offset equal to start.
			/// </summary>
			private int ShiftOffset(int offset, int start, int end, int delta, bool keepAtStart)
			{
				if (offset < start || keepAtStart && offset == start)
					return offset;
				if (offset < end)
					return -1;
				return offset + delta;
			}

			/// <summary>
			/// An edit whose start or end falls inside the changed range is rejected and dropped
			/// from the list. Surviving edits get new bounds only when something moved.
			/// </summary>
			public void ShiftEdits(int start, int end, int delta)
			{
				if (_deletions == null)
					return;

				for (int i = 0; i < _deletions.Count; i++)
				{
					int newStart = ShiftOffset(_deletions[i].Offset, start, end, delta, false);
					// An end equal to start is kept only for nonempty edits. A zero-length edit at
					// start therefore counts as inside the range and is rejected.
					int newEnd = ShiftOffset(_deletions[i].EndOffset, start, end, delta, _deletions[i].Length > 0);
					if (newStart < 0 || newEnd < 0)
					{
						_deletions[i].Reject();
						_deletions.RemoveAt(i);
						i--;
					}
					else if (newStart != _deletions[i].Offset || newEnd != _deletions[i].EndOffset)
					{
						_deletions[i].SetRange(newStart, newEnd);
					}
				}
			}

			/// <summary>
			/// Moves every edit that starts at or after the threshold to the target line, adding
			/// offsetDelta to its offset. The threshold scan assumes the edits are ordered by
			/// offset.
			/// </summary>
			public void MoveEdits(LineState target, int offsetDelta = 0, int threshold = 0)
			{
				if (_deletions.IsNullOrEmpty() || target == null)
					return;

				if (target._deletions == null)
					target._deletions = new List<EditBase.ReplacementEdit>();

				int index = 0;
				while (index < _deletions.Count && _deletions[index].Offset < threshold)
					index++;

				foreach (EditBase.ReplacementEdit edit in _deletions.Skip(index))
				{
					edit.Line = target;
					edit.Offset += offsetDelta;
					target._deletions.Add(edit);
				}
				_deletions.RemoveRange(index, _deletions.Count - index);
			}

			/// <summary>
			/// Rejects the line's replacement edits but leaves them in the list. Callers then drop
			/// the whole slot.
			/// </summary>
			public void ClearEdits()
			{
				foreach (EditBase.ReplacementEdit edit in _deletions.EnsureNotNull())
					edit.Reject();
			}

			public void SetCollapsedLineCount(int generation, int collapsedLineCount)
			{
				_collapsedGeneration = generation;
				_collapsedLineCount = collapsedLineCount;
			}

			public int GetCollapsedLineCount(int generation)
			{
				if (generation != _collapsedGeneration)
					return 0;
				return _collapsedLineCount;
			}

			/// <summary>
			/// Picks one scroll-bar marker for the line. Membership in an unresolved deletion block
			/// outranks everything else. Otherwise unresolved replacements are classified by Kind 0
			/// (added), zero Length (removed) or other (changed), and more than one class gives
			/// Mixed.
			/// </summary>
			public OverlayBlockType GetOverlayType()
			{
				if (Block?.IsEnabled == false)
					return OverlayBlockType.AddedLines;
				if (_deletions == null)
					return OverlayBlockType.None;

				bool hasAdded = false;
				bool hasRemoved = false;
				bool hasChanged = false;
				foreach (EditBase.ReplacementEdit edit in _deletions)
				{
					if (edit.IsEnabled)
						continue;
					if (edit.Kind == 0)
						hasAdded = true;
					else if (edit.Length == 0)
						hasRemoved = true;
					else
						hasChanged = true;
				}

				if (hasAdded)
					return (hasRemoved | hasChanged) ? OverlayBlockType.Mixed : OverlayBlockType.AddedText;
				if (hasRemoved)
					return (hasAdded | hasChanged) ? OverlayBlockType.Mixed : OverlayBlockType.RemovedText;
				if (hasChanged)
					return (hasAdded | hasRemoved) ? OverlayBlockType.Mixed : OverlayBlockType.ChangedText;
				return OverlayBlockType.None;
			}
		}

		/// <summary>
		/// A span of lines, or of characters within them, that an edit covers. Its positions come
		/// from LineState.Index, so they are only as current as the last UpdateLineIndices.
		/// </summary>
		[dc]
		private struct EditRange
		{
			public readonly LineState Start;
			public readonly LineState End;
			public readonly int StartChar;
			public readonly int EndChar;
			public readonly bool IsFullLine;

			public EditRange(LineState start, LineState end, int startChar, int endChar, bool isFullLine)
			{
				Start = start;
				End = end;
				StartChar = startChar;
				EndChar = endChar;
				IsFullLine = isFullLine;
			}

			public bool IsValid => Start != null && End != null;

			/// <summary>
			/// Returns 1 when the range lies after the position, -1 when it lies before, and 0 when
			/// the position is inside it or the range is invalid. Full-line ranges compare line
			/// numbers only.
			/// </summary>
			public int Compare(SourceCoordinates position)
			{
				if (Start == null || End == null)
					return 0;

				if (IsFullLine)
				{
					if (position.Line < Start.Index)
						return 1;
					if (position.Line > End.Index)
						return -1;
					return 0;
				}

				SourceCoordinates start = new SourceCoordinates(Start.Index, StartChar);
				SourceCoordinates end = new SourceCoordinates(End.Index, EndChar);
				if (position < start)
					return 1;
				if (position > end)
					return -1;
				return 0;
			}
		}

		/// <summary>
		/// Backs the navigation bar: the document name, the count of unresolved edits, stepping
		/// between edits, and accepting or reverting the edits under the selection.
		/// </summary>
		private class NavigationBarModel : dl
		{
			private LineAdornmentSession _session;
			private bool _isCollapsed;
			private bool _hasChanges;
			/// <summary>
			/// Null means the count must be recomputed. RevertEdits decrements it after each edit
			/// it resolves.
			/// </summary>
			private int? _cachedEditCount;

			public NavigationBarModel(LineAdornmentSession session)
			{
				_session = session;
			}

			public string DocumentName
			{
				get
				{
					try
					{
						// A missing document or any failure while formatting its path shows "???"
						// instead.
						ITextDocument document = _session.mDocument;
						if (document != null)
							return PathFormatter.f(document.FilePath);
					}
					catch
					{
					}
					return "???";
				}
			}

			public bool IsCollapsedFlag
			{
				get
				{
					return _isCollapsed;
				}
				set
				{
					_isCollapsed = value;
				}
			}

			public bool HasChanges
			{
				get
				{
					return _hasChanges;
				}
				set
				{
					_hasChanges = value;
				}
			}

			public int EditCount
			{
				get
				{
					if (_session._edits.IsNullOrEmpty())
						return 0;

					if (_cachedEditCount == null)
						_cachedEditCount = GetActiveEdits()?.Length ?? 0;
					return _cachedEditCount.GetValueOrDefault();
				}
				private set { _cachedEditCount = value; }
			}

			public bool CanMoveNext => false;

			public event EventHandler EditsChanged;

			public event EventHandler SelectionChanged;

			/// <summary>
			/// Resolves every unresolved edit whose range meets the selection. With revert set,
			/// each edit's text is also written back with UndoEdit. The caret then moves to the
			/// next unresolved edit, and when none are left CommandTarget.b is sent.
			/// </summary>
			public void RevertEdits(bool revert)
			{
				EditBase[] edits = _session._edits;
				if (edits == null)
					return;

				_session.UpdateLineIndices();
				SourceRange selection = _session._owner.GetSelectedRange();
				List<int> selectedIndices = new List<int>();
				for (int i = 0; i < edits.Length; i++)
				{
					EditBase edit = edits[i];
					if (edit.IsEnabled)
						continue;

					EditRange range = edit.GetEditRange();
					// Compare(start) >= 0 skips ranges that end before the selection. A range
					// starting after the selection end stops the scan, which relies on _edits
					// being in document order.
					if (range.IsValid && range.Compare(selection.InclusiveStart) >= 0)
					{
						if (range.Compare(selection.ExclusiveEnd) > 0)
							break;
						selectedIndices.Add(i);
					}
				}

				if (selectedIndices.Count == 0)
				{
					ErrorReporter.d("No edits found at the current caret position. Please select one or more edits first.");
					return;
				}

				// Handling the later edits first means text changes only after the earlier edits,
				// so the Index values computed above still find them.
				selectedIndices.Reverse();
				foreach (int index in selectedIndices)
				{
					EditBase edit = edits[index];
					edit.Accept();
					if (revert)
						UndoEdit(_session._owner._view, edit);
					_cachedEditCount--;
				}

				_session._owner.RebuildAllAdornments();
				// Undoing an edit may have added or removed lines, so the indices are recomputed
				// before the next edit is looked up.
				_session.UpdateLineIndices();
				// After the reverse, the first entry is the highest selected index, so the search
				// starts past the last edit handled.
				HighlightNextEdit(selectedIndices[0]);
				if (EditCount == 0)
					ExecuteCommand(CommandTarget.b);
			}

			/// <summary>
			/// Searches cyclically from the edit after index for the first unresolved one. Example:
			/// with 5 edits and index 3, it checks 4, 0, 1, 2 and 3.
			/// </summary>
			private void HighlightNextEdit(int index)
			{
				EditBase[] allEdits = _session._edits;
				if (allEdits.IsNullOrEmpty())
					return;

				for (int i = 0; i < allEdits.Length; i++)
				{
					int nextIndex = (index + 1 + i) % allEdits.Length;
					if (!allEdits[nextIndex].IsEnabled)
					{
						MoveToSource(allEdits[nextIndex].GetEditRange(), true);
						return;
					}
				}
			}

			public void ExecuteCommand(EditorCommand command)
			{
				_session?.OnLinesChanged(command);
			}

			/// <summary>
			/// Moves the caret to the next or previous unresolved edit relative to selectionStart,
			/// or to the caret when none is given.
			/// </summary>
			public void NavigateEdit(bool backward, SourceCoordinates? selectionStart = null)
			{
				var allModifications = GetActiveEdits();
				if (allModifications.IsNullOrEmpty())
					return;

				if (selectionStart == null)
					selectionStart = _session._owner.GetCaretPosition();

				_session.UpdateLineIndices();

				// If no edit lies after the caret, forward navigation wraps to the first edit and
				// backward navigation goes to the last one.
				int matchedIndex = backward ? allModifications.Length - 1 : 0;
				for (int i = 0; i < allModifications.Length; i++)
				{
					EditRange range = allModifications[i].GetEditRange();
					if (!range.IsValid)
						continue;

					int compare = range.Compare(selectionStart.Value);
					// Going backward, the first edit containing or following the position marks
					// the boundary, so the edit before it is chosen. When that is the first edit,
					// the search wraps to the last one.
					if (backward && compare >= 0)
					{
						if (i > 0)
						{
							matchedIndex = i - 1;
							break;
						}
						else
						{
							matchedIndex = allModifications.Length - 1;
							break;
						}
					}
					if (!backward && compare > 0)
					{
						matchedIndex = i;
						break;
					}
				}

				var foundItem = allModifications[matchedIndex].GetEditRange();
				MoveToSource(foundItem, true);
			}

			/// <summary>
			/// Puts the caret at the range's start line. For a full-line range at column 0, it goes
			/// to the end of the line text after TextNormalizer.c instead of the line start.
			/// </summary>
			private void MoveToSource(EditRange range, bool setFocus)
			{
				if (range.Start == null)
					return;

				IWpfTextView view = _session._owner._view;
				ITextSnapshotLine newCaretLine = view.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(range.Start.Index);
				int startPosition = range.StartChar;
				if (range.IsFullLine && startPosition == 0)
					startPosition = TextNormalizer.c(newCaretLine.GetText())?.Length ?? 0;

				view.Caret.MoveTo(newCaretLine.Start + startPosition, PositionAffinity.Successor);
				if (setFocus)
				{
					view.Caret.EnsureVisible();
					view.VisualElement.Focus();
				}
			}

			private EditBase[] GetActiveEdits()
			{
				EditBase[] edits = _session._edits;
				if (edits == null)
					return null;

				return edits.ArrayWhere(x => !x.IsEnabled);
			}

			public void RaiseCommand(EditorCommand command)
			{
				_session.OnBlockChanged(command);
			}
		}

		/// <summary>
		/// Feeds the scroll-bar overlay with one block per marked row. Rows for removed lines are
		/// added, and hidden lines of collapsed regions are removed from the count.
		/// </summary>
		private class ChangesetHighlighter : HighlightSourceBase<OverlayBlockType>, IHighlightSource<OverlayBlockType>
		{
			private LineAdornmentSession _session;

			public ChangesetHighlighter(LineAdornmentSession session)
			{
				_session = session;
			}

			public int Generation => _session._cachedOutliningGeneration;

			public IEnumerable<OverlayBlock<OverlayBlockType>> GetHighlightBlocks()
			{
				List<LineState> lines = _session._linesTagged;
				// Offset between a line's slot index and its overlay row. It grows by the length
				// of each unresolved insertion and shrinks by each collapsed region's hidden
				// lines.
				int shift = 0;
				for (int line = 0; line < lines.Count; line++)
				{
					LineState state = lines.TryGet(line);
					if (state == null)
						continue;

					EditBase.InsertionEdit before = state.InsertionBefore;
					if (before != null && !before.IsEnabled)
					{
						int count = before.Lines.Length;
						yield return new OverlayBlock<OverlayBlockType>(OverlayBlockType.RemovedLines, line + shift, count);
						shift += count;
					}

					OverlayBlockType type = state.GetOverlayType();
					while (true)
					{
						int collapsedLines = state?.GetCollapsedLineCount(_session._cachedCollapsedRegionGeneration) ?? 0;
						// A region that would run past the last slot is not folded, so the lookups
						// stay inside the list.
						if (collapsedLines == 0 || collapsedLines >= lines.Count - line)
							break;

						for (int i = 0; i < collapsedLines; i++)
						{
							state = lines.TryGet(line + i + 1);
							OverlayBlockType innerType = state?.GetOverlayType() ?? OverlayBlockType.None;
							EditBase.InsertionEdit innerInsertion = state?.InsertionBefore;
							if (innerInsertion != null && !innerInsertion.IsEnabled)
								innerType = AdvancedScrollBar.CombineDiffOverlayTypes(innerType, OverlayBlockType.RemovedLines);
							type = AdvancedScrollBar.CombineDiffOverlayTypes(type, innerType);
						}

						line += collapsedLines;
						shift -= collapsedLines;
						state = lines.TryGet(line);
					}

					if (type != OverlayBlockType.None)
						yield return new OverlayBlock<OverlayBlockType>(type, line + shift, 1);

					// The trailing insertion is read from the last line reached, which is the last
					// hidden line when a region was folded.
					EditBase.InsertionEdit after = state?.InsertionAfter;
					if (after != null && !after.IsEnabled)
					{
						int count = after.Lines.Length;
						yield return new OverlayBlock<OverlayBlockType>(OverlayBlockType.RemovedLines, line + shift + 1, count);
						shift += count;
					}
				}
			}
		}

		/// <summary>
		/// Base for the three edit kinds. Creating an edit registers it with its owning changeset
		/// item through owner.l. Once IsEnabled is set, the edit no longer produces tags,
		/// rectangles, overlay blocks or navigation stops.
		/// </summary>
		private abstract class EditBase : IEditItem
		{
			protected readonly LineAdornmentSession _session;
			private readonly EditCollection _owner;
			private bool _isEnabled;

			public abstract EditRange GetEditRange();

			public EditBase(EditCollection owner, LineAdornmentSession session)
			{
				_owner = owner;
				_session = session;
				owner.l(this);
			}

			public EditCollection Owner => _owner;

			public bool IsEnabled
			{
				get
				{
					return _isEnabled;
				}
				// Moves only from false to true. Once set, any later set is ignored, so Changed
				// and the overlay redraw happen at most once per edit.
				protected set
				{
					if (_isEnabled)
						return;
					_isEnabled = value;
					Changed?.Invoke(this, new EditChangedArgs());
					_session?.RecalculateGraphicalRepresentation();
				}
			}

			public event EditChangedHandler<IEditItem, EditChangedArgs> Changed;

			public EditBrush GetBrush()
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Accept and Reject both set IsEnabled. The difference between confirming and
			/// reverting lies in whether the caller also runs UndoEdit.
			/// </summary>
			public void Accept()
			{
				IsEnabled = true;
			}

			public void Reject()
			{
				IsEnabled = true;
			}

			/// <summary>
			/// A run of whole buffer lines from StartLine to EndLine. RemoveLineChange and
			/// InsertLineChange update both ends as lines are merged or split.
			/// </summary>
			public class DeletionEdit : EditBase
			{
				public LineState StartLine { get; set; }

				public LineState EndLine { get; set; }

				public DeletionEdit(EditCollection owner, LineState startLine, LineState endLine, LineAdornmentSession session)
					: base(owner, session)
				{
					StartLine = startLine;
					EndLine = endLine;
				}

				public override EditRange GetEditRange()
				{
					if (StartLine != null && EndLine != null)
						return new EditRange(StartLine, EndLine, 0, 0, true);
					return default(EditRange);
				}
			}

			/// <summary>
			/// Lines of text shown as a struck-through block above or below OwnerLine and put back
			/// into the buffer by UndoEdit.
			/// </summary>
			public class InsertionEdit : EditBase
			{
				public readonly string[] Lines;

				public LineState OwnerLine { get; set; }

				public InsertionEdit(EditCollection owner, string[] lines, LineAdornmentSession session)
					: base(owner, session)
				{
					Lines = lines;
				}

				public override EditRange GetEditRange()
				{
					if (OwnerLine != null)
						return new EditRange(OwnerLine, OwnerLine, 0, 0, true);
					return default(EditRange);
				}
			}

			/// <summary>
			/// A character span on Line. Its Offset and Length follow text edits through ShiftEdits
			/// and MoveEdits, and NewText replaces that span when the edit is reverted.
			/// </summary>
			public class ReplacementEdit : EditBase
			{
				public readonly int Kind;
				public readonly string NewText;

				public int Offset { get; set; }

				public int Length { get; private set; }

				public LineState Line { get; set; }

				public ReplacementEdit(ChangesetLine.f change, string newText, LineState line, LineAdornmentSession session)
					: base(change, session)
				{
					ChangeSpan span = change.a;
					// Offset, Kind and Length come from the span's h, j and f members in that
					// order.
					Offset = span.h;
					Kind = span.j;
					Length = span.f;
					Line = line;
					NewText = newText;
				}

				public int EndOffset => Offset + Length;

				public void SetRange(int start, int end)
				{
					Offset = start;
					Length = end - start;
				}

				public override EditRange GetEditRange()
				{
					if (Line != null)
						return new EditRange(Line, Line, Offset, EndOffset, false);
					return default(EditRange);
				}
			}
		}

		private class DiffPopupProvider : PopupContent
		{
			private List<SimpleDiffPopup.DiffLine> _lines;
			private readonly ColoredTextBlockBrushes _brushes;

			public DiffPopupProvider(List<SimpleDiffPopup.DiffLine> lines, ColoredTextBlockBrushes brushes)
			{
				_lines = lines;
				_brushes = brushes;
			}

			/// <summary>
			/// Builds the popup control from a copy of the diff lines and registers it with the
			/// popup service before returning it.
			/// </summary>
			public object a_2()
			{
				SimpleDiffPopup popup = new SimpleDiffPopup(_lines.ToArray(), _brushes);
				PopupServices.b4().Install(popup);
				return popup;
			}
		}
	}

	/// <summary>
	/// A zero-length span at a line start that reserves space for struck-through lines above or
	/// below that line.
	/// </summary>
	private class InterLineDiffTag : ITagSpan<InterLineAdornmentTag>
	{
		private ChangesetAdornmentTagger2 _owner;
		private string[] _lines;
		private readonly Typeface _font;
		private readonly double _defaultTextHeightInPixels;
		private readonly InterLineAdornmentTag _tag;
		private readonly SnapshotSpan _fakeSpan;
		private double _singleLineHeightInPixels;

		public InterLineDiffTag(ChangesetAdornmentTagger2 owner, SnapshotPoint position, string[] linesToRender, bool isBeforeText)
		{
			_owner = owner;
			_lines = linesToRender.ArraySelect(x => x.TrimEnd());
			_font = owner.FontAndColors.u.d;
			_defaultTextHeightInPixels = owner.FontAndColors.u.g;
			_fakeSpan = new SnapshotSpan(position, 0);
			// The reserved height per line is rounded up. Example: a 14-pixel font with line
			// spacing 1.2 gives 17 pixels, so 3 lines reserve 51.
			_singleLineHeightInPixels = Math.Ceiling(_defaultTextHeightInPixels * (_font?.FontFamily.LineSpacing ?? 1));
			_tag = new InterLineAdornmentTag(Render, isBeforeText, _singleLineHeightInPixels * linesToRender.Length, HorizontalPositioningMode.ViewRelative, 0, null);
		}

		/// <summary>
		/// The text block fills the viewport width and is drawn in the text color at alpha 128 over
		/// the removed-text brush.
		/// </summary>
		private UIElement Render(InterLineAdornmentTag tag, IWpfTextView view, SnapshotPoint point)
		{
			return new System.Windows.Controls.TextBlock
			{
				Width = view.ViewportWidth,
				Height = _singleLineHeightInPixels * _lines.Length,
				Background = _owner._mgr.ChangesetStore.GetBrush(AdornmentKind.RemovedText),
				TextDecorations = System.Windows.TextDecorations.Strikethrough,
				Foreground = GUITools.ToBrush(_owner.FontAndColors.u.b, 128),
				Text = string.Join("\n", _lines),
				FontFamily = _font?.FontFamily,
				FontSize = _defaultTextHeightInPixels,
				FontWeight = _font?.Weight ?? default(FontWeight),
				FontStretch = _font?.Stretch ?? default(FontStretch)
			};
		}

		public InterLineAdornmentTag Tag => _tag;
		public SnapshotSpan Span => _fakeSpan;
	}

	/// <summary>
	/// Shows text removed within a line as a struck-through element at a zero-length position
	/// inside the line.
	/// </summary>
	private class IntraLineDeletedTag : ITagSpan<IntraTextAdornmentTag>
	{
		private readonly ChangesetAdornmentTagger2 _owner;
		private readonly IntraTextAdornmentTag _tag;
		private readonly SnapshotSpan _span;

		public IntraTextAdornmentTag Tag => _tag;
		public SnapshotSpan Span => _span;

		public IntraLineDeletedTag(ChangesetAdornmentTagger2 owner, SnapshotPoint position, string content)
		{
			_owner = owner;

			Typeface font = owner.FontAndColors.u.d;

			var renderingElement = new System.Windows.Controls.TextBlock
			{
				Background = _owner._mgr.ChangesetStore.GetBrush(AdornmentKind.RemovedText),
				TextDecorations = System.Windows.TextDecorations.Strikethrough,
				Foreground = GUITools.ToBrush(_owner.FontAndColors.u.b, 128),
				Text = content,
				FontFamily = font?.FontFamily,
				FontSize = owner.FontAndColors.u.g,
				FontWeight = font?.Weight ?? default(FontWeight),
				FontStretch = font?.Stretch ?? default(FontStretch),
			};
			this._span = new SnapshotSpan(position, 0);

			if (font != null)
			{
				double singleLineHeightInPixels = Math.Ceiling(renderingElement.FontSize * font.FontFamily.LineSpacing);

				// The baseline is rounded to the nearest half pixel. Example: size 14 with
				// baseline 0.9 gives 12.6, doubled and rounded to 25, then halved to 12.5.
				double baseLineDisplacement = Math.Round(renderingElement.FontSize * font.FontFamily.Baseline * 2) / 2;

				this._tag = new IntraTextAdornmentTag(renderingElement, null, 0, baseLineDisplacement, singleLineHeightInPixels, 0, null);
			}
			else
				this._tag = new IntraTextAdornmentTag(renderingElement, null);
		}
	}
}
