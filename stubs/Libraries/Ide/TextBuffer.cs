// Stand-in for the IDE's editor text model (buffer, snapshots, lines, changes, tracking spans) where a test plays the editor.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace Ide
{
    public partial class ContentType : IContentType
    {
        public ContentType(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; }
        public string DisplayName => TypeName;
        public IEnumerable<IContentType> BaseTypes => Enumerable.Empty<IContentType>();
        /// <summary>
        /// Only this type's own name matches, since BaseTypes is empty; the editor's content types
        /// also match every base type they derive from.
        /// </summary>
        public bool IsOfType(string type) => string.Equals(type, TypeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A text buffer whose edits make new snapshots and raise Changed, as the editor does.</summary>
    public partial class TextBuffer : ITextBuffer
    {
        public TextBuffer(string text, string contentType = "text")
        {
            ContentType = new ContentType(contentType);
            CurrentSnapshot = new TextSnapshot(this, new TextVersion(this, 0, text.Length), text);
        }

        public PropertyCollection Properties { get; } = new PropertyCollection();
        public IContentType ContentType { get; private set; }
        public ITextSnapshot CurrentSnapshot { get; private set; }
        public bool EditInProgress => false;

        /// <summary>
        /// Replace raises only this event. The editor's buffer also raises Changing before an edit,
        /// and ChangedHighPriority, ChangedLowPriority and PostChanged around Changed; this stub
        /// never raises those.
        /// </summary>
        public event EventHandler<TextContentChangedEventArgs> Changed;
#pragma warning disable CS0067
        public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority;
        public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority;
        public event EventHandler<TextContentChangingEventArgs> Changing;
        public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged;
        public event EventHandler PostChanged;
        public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged;
#pragma warning restore CS0067

        public ITextSnapshot Replace(Span replaceSpan, string replaceWith)
        {
            var before = (TextSnapshot)CurrentSnapshot;
            string oldText = before.GetText(replaceSpan);
            string text = before.GetText().Remove(replaceSpan.Start, replaceSpan.Length).Insert(replaceSpan.Start, replaceWith);
            var change = new TextChange(replaceSpan.Start, oldText, replaceWith);
            var version = before.TextVersion.CreateNext(change, text.Length);
            CurrentSnapshot = new TextSnapshot(this, version, text);
            Changed?.Invoke(this, new TextContentChangedEventArgs(before, CurrentSnapshot, EditOptions.None, null));
            return CurrentSnapshot;
        }

        public ITextSnapshot Insert(int position, string text) => Replace(new Span(position, 0), text);
        public ITextSnapshot Delete(Span deleteSpan) => Replace(deleteSpan, "");

        /// <summary>
        /// Only swaps the type and ignores editTag. The editor's buffer also makes a new snapshot
        /// and raises ContentTypeChanged; this stub does neither.
        /// </summary>
        public void ChangeContentType(IContentType newContentType, object editTag) => ContentType = newContentType;
        public bool CheckEditAccess() => true;
        /// <summary>
        /// This stub keeps no read-only regions, so every position and span is editable and
        /// CreateReadOnlyRegionEdit throws.
        /// </summary>
        public bool IsReadOnly(int position) => false;
        public bool IsReadOnly(int position, bool isEdit) => false;
        public bool IsReadOnly(Span span) => false;
        public bool IsReadOnly(Span span, bool isEdit) => false;
        public NormalizedSpanCollection GetReadOnlyExtents(Span span) => new NormalizedSpanCollection();
        /// <summary>
        /// Throws here, whereas the editor's buffer returns an edit that collects changes until
        /// Apply. In this stub every edit goes through Replace one change at a time.
        /// </summary>
        public ITextEdit CreateEdit() => throw new NotSupportedException();
        public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) => throw new NotSupportedException();
        public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() => throw new NotSupportedException();
        /// <summary>
        /// Does nothing here, and CheckEditAccess is always true; the editor's buffer binds itself
        /// to the calling thread.
        /// </summary>
        public void TakeThreadOwnership()
        {
        }
    }

    public partial class TextChange : ITextChange
    {
        public TextChange(int position, string oldText, string newText)
        {
            OldPosition = NewPosition = position;
            OldText = oldText;
            NewText = newText;
        }

        public int OldPosition { get; }
        public int NewPosition { get; }
        public string OldText { get; }
        public string NewText { get; }
        public int OldLength => OldText.Length;
        public int NewLength => NewText.Length;
        public int OldEnd => OldPosition + OldLength;
        public int NewEnd => NewPosition + NewLength;
        public Span OldSpan => new Span(OldPosition, OldLength);
        public Span NewSpan => new Span(NewPosition, NewLength);
        public int Delta => NewLength - OldLength;
        public int LineCountDelta => NewText.Count(c => c == '\n') - OldText.Count(c => c == '\n');
    }

    public partial class TextChangeCollection : List<ITextChange>, INormalizedTextChangeCollection
    {
        public bool IncludesLineChanges => this.Any(c => c.LineCountDelta != 0 || c.OldText.Contains("\n") || c.NewText.Contains("\n"));
    }

    /// <summary>One version of a buffer; Changes leads from it to Next.</summary>
    public partial class TextVersion : ITextVersion
    {
        public TextVersion(ITextBuffer buffer, int number, int length)
        {
            TextBuffer = buffer;
            VersionNumber = ReiteratedVersionNumber = number;
            Length = length;
        }

        public ITextBuffer TextBuffer { get; }
        public int VersionNumber { get; }
        public int ReiteratedVersionNumber { get; }
        public int Length { get; }
        public ITextVersion Next { get; private set; }
        public INormalizedTextChangeCollection Changes { get; private set; }

        internal TextVersion CreateNext(ITextChange change, int length)
        {
            var next = new TextVersion(TextBuffer, VersionNumber + 1, length);
            Changes = new TextChangeCollection { change };
            Next = next;
            return next;
        }

        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => new TrackingSpan(this, span, trackingMode);
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => new TrackingSpan(this, span, trackingMode);
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => new TrackingSpan(this, new Span(start, length), trackingMode);
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => new TrackingSpan(this, new Span(start, length), trackingMode);
        public ITrackingSpan CreateCustomTrackingSpan(Span span, TrackingFidelityMode trackingFidelity, object customState, CustomTrackToVersion behavior) => throw new NotSupportedException();
        /// <summary>
        /// Tracking points and custom tracking spans throw in this stub; the editor supports them.
        /// </summary>
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
    }

    /// <summary>A span that follows the edits made after its version (forward only).</summary>
    public partial class TrackingSpan : ITrackingSpan
    {
        private readonly TextVersion _version;
        private readonly Span _span;

        public TrackingSpan(TextVersion version, Span span, SpanTrackingMode mode)
        {
            _version = version;
            _span = span;
            TrackingMode = mode;
        }

        public ITextBuffer TextBuffer => _version.TextBuffer;
        public SpanTrackingMode TrackingMode { get; }
        /// <summary>
        /// Fixed at Forward whatever fidelity was asked for, because the CreateTrackingSpan
        /// overloads drop that argument.
        /// </summary>
        public TrackingFidelityMode TrackingFidelity => TrackingFidelityMode.Forward;

        /// <summary>Maps a position through one change: before it stays, after it moves by the delta,
        /// inside (or at an insertion) it goes to the change's end when it leans right, else to its start.</summary>
        private static int Map(int pos, ITextChange c, bool leanRight)
        {
            if (pos < c.OldPosition || (pos == c.OldPosition && !leanRight))
                return pos;
            if (pos >= c.OldEnd && !(pos == c.OldEnd && c.OldLength == 0 && !leanRight))
                return pos + c.Delta;
            return leanRight ? c.NewEnd : c.NewPosition;
        }

        /// <summary>
        /// Maps only forward. For the span's own version or an earlier one the loop does not run
        /// and the span comes back unchanged, while the editor's spans also map to earlier
        /// versions.
        /// </summary>
        public Span GetSpan(ITextVersion version)
        {
            bool inclusive = TrackingMode == SpanTrackingMode.EdgeInclusive || TrackingMode == SpanTrackingMode.EdgeNegative;
            bool endRight = TrackingMode == SpanTrackingMode.EdgeInclusive || TrackingMode == SpanTrackingMode.EdgePositive;
            int start = _span.Start, end = _span.End;
            for (ITextVersion v = _version; v != null && v.VersionNumber < version.VersionNumber; v = v.Next)
                foreach (ITextChange c in v.Changes)
                {
                    start = Map(start, c, !inclusive);
                    end = Math.Max(start, Map(end, c, endRight));
                }
            return Span.FromBounds(start, end);
        }

        public SnapshotSpan GetSpan(ITextSnapshot snapshot) => new SnapshotSpan(snapshot, GetSpan(snapshot.Version));
        public SnapshotPoint GetStartPoint(ITextSnapshot snapshot) => GetSpan(snapshot).Start;
        public SnapshotPoint GetEndPoint(ITextSnapshot snapshot) => GetSpan(snapshot).End;
        public string GetText(ITextSnapshot snapshot) => GetSpan(snapshot).GetText();
    }

    public partial class TextSnapshot : ITextSnapshot
    {
        private readonly string _text;
        /// <summary>
        /// Only '\n' starts a new line here, so a lone '\r' stays inside its line. The editor's
        /// snapshot also breaks lines at a lone '\r' and at Unicode line and paragraph separators,
        /// and LineCountDelta counts '\n' alone in the same way.
        /// </summary>
        private readonly List<int> _lineStarts = new List<int> { 0 };

        public TextSnapshot(ITextBuffer buffer, TextVersion version, string text)
        {
            TextBuffer = buffer;
            TextVersion = version;
            _text = text;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '\n')
                    _lineStarts.Add(i + 1);
        }

        public ITextBuffer TextBuffer { get; }
        internal TextVersion TextVersion { get; }
        public ITextVersion Version => TextVersion;
        public IContentType ContentType => TextBuffer.ContentType;
        public int Length => _text.Length;
        public int LineCount => _lineStarts.Count;
        public char this[int position] => _text[position];
        public IEnumerable<ITextSnapshotLine> Lines => Enumerable.Range(0, LineCount).Select(GetLineFromLineNumber);

        public string GetText() => _text;
        public string GetText(int startIndex, int length) => _text.Substring(startIndex, length);
        public string GetText(Span span) => GetText(span.Start, span.Length);
        public char[] ToCharArray(int startIndex, int length) => GetText(startIndex, length).ToCharArray();
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => _text.CopyTo(sourceIndex, destination, destinationIndex, count);
        public void Write(System.IO.TextWriter writer) => writer.Write(_text);
        public void Write(System.IO.TextWriter writer, Span span) => writer.Write(GetText(span));

        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber >= LineCount)
                throw new ArgumentOutOfRangeException(nameof(lineNumber));
            int start = _lineStarts[lineNumber];
            int endWithBreak = lineNumber + 1 < LineCount ? _lineStarts[lineNumber + 1] : _text.Length;
            return new TextSnapshotLine(this, lineNumber, start, endWithBreak);
        }

        public int GetLineNumberFromPosition(int position)
        {
            if (position < 0 || position > Length)
                throw new ArgumentOutOfRangeException(nameof(position));
            int index = _lineStarts.BinarySearch(position);
            return index >= 0 ? index : ~index - 1;
        }

        public ITextSnapshotLine GetLineFromPosition(int position) => GetLineFromLineNumber(GetLineNumberFromPosition(position));

        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => TextVersion.CreateTrackingSpan(span, trackingMode);
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => TextVersion.CreateTrackingSpan(span, trackingMode);
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => TextVersion.CreateTrackingSpan(new Span(start, length), trackingMode);
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => TextVersion.CreateTrackingSpan(new Span(start, length), trackingMode);
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
    }

    public partial class TextSnapshotLine : ITextSnapshotLine
    {
        private readonly int _start, _endWithBreak, _end;

        public TextSnapshotLine(ITextSnapshot snapshot, int lineNumber, int start, int endWithBreak)
        {
            Snapshot = snapshot;
            LineNumber = lineNumber;
            _start = start;
            _endWithBreak = endWithBreak;
            _end = endWithBreak;
            if (_end > start && snapshot[_end - 1] == '\n')
                _end--;
            if (_end > start && snapshot[_end - 1] == '\r')
                _end--;
        }

        public ITextSnapshot Snapshot { get; }
        public int LineNumber { get; }
        public SnapshotPoint Start => new SnapshotPoint(Snapshot, _start);
        public SnapshotPoint End => new SnapshotPoint(Snapshot, _end);
        public SnapshotPoint EndIncludingLineBreak => new SnapshotPoint(Snapshot, _endWithBreak);
        public SnapshotSpan Extent => new SnapshotSpan(Start, End);
        public SnapshotSpan ExtentIncludingLineBreak => new SnapshotSpan(Start, EndIncludingLineBreak);
        public int Length => _end - _start;
        public int LengthIncludingLineBreak => _endWithBreak - _start;
        public int LineBreakLength => _endWithBreak - _end;
        public string GetText() => Extent.GetText();
        public string GetTextIncludingLineBreak() => ExtentIncludingLineBreak.GetText();
        public string GetLineBreakText() => Snapshot.GetText(_end, LineBreakLength);
    }
}
