/*
 * Defines a text-marker format and tag for refactoring suggestions, plus a tagger that draws them
 * over spans held by a SpanTracker. The exported provider builds a tagger only for buffers of one
 * content type, and the factory fetches that buffer's tracker and wraps it. The tagger turns the
 * tracker's SpansChanged into TagsChanged so the editor asks for tags again, and GetTags maps the
 * intersecting tracked spans onto the requested snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(EditorFormatDefinition))]
[Name(RefactorTagFormat.RefactorTagName)]
[UserVisible(true)]
class RefactorTagFormat : MarkerFormatDefinition
{
	public const string RefactorTagName = "Dravidor/RefactorTag";

	public RefactorTagFormat()
	{
		// Falls back to the light colors when the theme resource is missing or the lookup throws,
		// since the catch swallows every exception.
		bool isDarkTheme = false;
		try
		{

			var textColor = (System.Windows.Application.Current.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey) as System.Windows.Media.SolidColorBrush)?.Color;
			if (textColor != null)
			{
				// Light text implies a dark background: text color (220, 220, 220) gives 660 / 765
				// ≈ 0.86, which is above 0.5, so the dark background is chosen.
				if ((textColor.Value.R + textColor.Value.G + textColor.Value.B) / (255 * 3.0) > 0.5)
					isDarkTheme = true;
			}
		}
		catch
		{

		}

		if (isDarkTheme)
		{
			Border = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray), 2) { DashStyle = System.Windows.Media.DashStyles.Dot };
			BackgroundColor = System.Windows.Media.Color.FromArgb(255, 51, 51, 51);
		}
		else
		{
			BackgroundColor = System.Windows.Media.Color.FromArgb(255, 244, 244, 244);
			Border = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray), 2) { DashStyle = System.Windows.Media.DashStyles.Dot };
		}

		DisplayName = "Refactoring Suggestion";
		ZOrder = 10;
	}
}

class RefactorTag : TextMarkerTag
{
	public RefactorTag() : base(RefactorTagFormat.RefactorTagName)
	{

	}
}

class RefactorTagger : ITagger<RefactorTag>
{
	readonly SpanTracker _Service;
	public RefactorTagger(SpanTracker service)
	{
		_Service = service;
		_Service.SpansChanged += (a, e) => TagsChanged?.Invoke(a, e);
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
	public IEnumerable<ITagSpan<RefactorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0)
			return Enumerable.Empty<ITagSpan<RefactorTag>>();
		// All spans of a normalized collection share one snapshot, so the first one's snapshot is
		// used to map every tracked span.
		var snapshot = spans[0].Snapshot;

		// ToArray builds the tags now, from the tracker's current state, rather than later when
		// the editor enumerates them.
		return _Service.FindIntersecting(spans, true).Select(s => new RefactorTagSpan(new RefactorTag(), s, snapshot)).ToArray();
	}

	class RefactorTagSpan : ITagSpan<RefactorTag>
	{
		readonly SnapshotSpan _Span;
		readonly RefactorTag _Tag;

		public RefactorTagSpan(RefactorTag tag, SpanTracker.TrackedSpan s, ITextSnapshot snapshot)
		{
			_Tag = tag;
			// Translating the tracking span to this snapshot keeps the marker aligned after edits
			// made since the span was recorded.
			_Span = s.TrackingSpan.GetSpan(snapshot);
		}

		public SnapshotSpan Span => _Span;

		public RefactorTag Tag => _Tag;
	}
}

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(RefactorTag))]
[Name("VisualGDB rename smart tag provider")]
public class RefactorTaggerProvider : IViewTaggerProvider
{
	public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
	{
		try
		{
			var type = buffer.ContentType.TypeName;
			Diagnostics2.Debug.Log("RenameHighlightSmartTaggerProvider: creating tagger for " + type + "...");

			// Any other content type gets no tagger; returning null tells the editor this provider
			// has nothing for the buffer.
			if (type != "C/C++ (VisualGDB)")
				return null;

			var result = RefactorTaggerFactory.Create(textView, buffer) as ITagger<T>;
			if (result != null)
				Diagnostics2.Debug.Log("RenameHighlightSmartTaggerProvider: created tagger for " + type + "...");
			return result;
		}
		catch (Exception ex)
		{
			Diagnostics2.Debug.LogException(ex, "RenameHighlightSmartTaggerProvider: failed to create a smart tagger");
			return null;
		}
	}
}

class RefactorTaggerFactory
{
	public static object Create(ITextView textView, ITextBuffer buffer)
	{
		var generator = SpanTracker.ForBuffer(textView, buffer);
		// No tracker for this buffer means no tagger.
		if (generator == null)
			return null;
		return new RefactorTagger(generator);

	}
}
