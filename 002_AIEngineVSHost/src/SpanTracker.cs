/*
 * Tracks refactoring-action spans in one text view and tells listeners when the set of spans
 * changes. Spans come in two groups: an initial batch that AddSpans replaces as a whole, and keyed
 * spans in trackedSpans that UpdateSpan, TrackSpan and RemoveSpan manage, one of which may be the
 * active span. Each mutating method posts its work to the synchronization context captured in the
 * constructor, so changes run one after another on that thread. Each change ends by raising
 * SpansChanged over the whole snapshot. FindIntersecting answers which live spans overlap given
 * snapshot spans.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

internal class SpanTracker : x02
{
    /// <summary>
    /// Pairs an action key with an editor tracking span; disposing the TrackedSpan disposes its key
    /// as well.
    /// </summary>
    public class TrackedSpan : IDisposable
    {
        public readonly bool IsDisabled;

        public readonly ITrackingSpan TrackingSpan;

        public readonly IRefactorAction Key;

        /// <summary>
        /// Set only through MarkStale and never cleared, so a stale span stays out of Intersects
        /// results for the rest of its life.
        /// </summary>
        private bool isStale;

        public bool IsStale
        {
            get
            {
                return this.isStale;
            }
            private set
            {
                this.isStale = value;
            }
        }

        public TrackedSpan(IRefactorAction key, ITrackingSpan trackingSpan, bool isDisabled = false)
        {
            Key = key;
            TrackingSpan = trackingSpan;
            this.IsDisabled = isDisabled;
        }

        public void Dispose()
        {
            Key.Dispose();
        }

        /// <summary>
        /// The snapshot argument is not used; the set is built from the key alone.
        /// </summary>
        public EditorActionSet CreateSpanInfo(ITextSnapshot snapshot)
        {
            return new EditorActionSet(Key);
        }

        public void MarkStale(object sender, EventArgs e)
        {
            IsStale = true;
        }

        /// <summary>
        /// The tracking span is mapped onto each query span's own snapshot before comparing, so a
        /// span still matches after edits move its text. Stale or disabled spans never match.
        /// </summary>
        public bool Intersects(IEnumerable<SnapshotSpan> spans)
        {
            if (IsStale || IsDisabled)
            {
                return false;
            }
            foreach (SnapshotSpan item in spans)
            {
                if (TrackingSpan.GetSpan(item.Snapshot).IntersectsWith(item.Span))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The keyed span returned by FindIntersecting when activeOnly is set; null when no span is
    /// active.
    /// </summary>
    private TrackedSpan activeSpan;

    private readonly SynchronizationContext syncContext;

    /// <summary>
    /// Exceptions caught in posted callbacks go to host.h; while no host is attached they are
    /// dropped.
    /// </summary>
    private a95 host;

    private readonly ITextView view;

    private EventHandler<SnapshotSpanEventArgs> spansChanged;

    private readonly Dictionary<IRefactorAction, TrackedSpan> trackedSpans = new Dictionary<IRefactorAction, TrackedSpan>();

    /// <summary>
    /// Swapped as a whole by AddSpans; FindIntersecting reads it without posting.
    /// </summary>
    private List<TrackedSpan> initialSpans = new List<TrackedSpan>();

    public SpanTracker(ITextView view)
    {
        // Creating a WinForms control installs a Windows Forms synchronization context on the
        // current thread, so this constructor must run on the GUI thread; every later Post then
        // runs its callback there.
        using (Control control = new Control())
        {
            control.CreateControl();
            syncContext = SynchronizationContext.Current;
            if (syncContext == null)
            {
                throw new Exception("Cannot get synchronization context of the GUI thread");
            }
        }
        this.view = view;
    }

    public void AddSpans(IEnumerable<om3> spans)
    {
        // Post returns at once and the spans are read later on the GUI thread, so the spans
        // sequence must still be valid when the callback runs.
        syncContext.Post(delegate
        {
            try
            {
                List<TrackedSpan> list = new List<TrackedSpan>();
                ITextSnapshot textSnapshot = view.TextSnapshot;
                if (spans != null)
                {
                    foreach (om3 item in spans)
                    {
                        // m() is used as the length and e_2() as the start; a span running past
                        // the end of the snapshot is cut to fit, e.g. start 90 and length 20 in a
                        // 100-character snapshot becomes length 10.
                        int length = item.m();
                        if (item.e_2() + item.m() > textSnapshot.Length)
                        {
                            length = textSnapshot.Length - item.e_2();
                        }
                        TrackedSpan trackedSpan = new TrackedSpan(item, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, item.e_2(), length).Span, SpanTrackingMode.EdgeInclusive), false);
                        // Both handlers go to item.c_2; when called, they mark this span stale and
                        // post a SpansChanged refresh.
                        item.c_2(trackedSpan.MarkStale);
                        item.c_2(OnSpanChanged);
                        list.Add(trackedSpan);
                    }
                }
                // The whole initial set is replaced atomically; the keys of previous spans that
                // are not handed again are disposed.
                foreach (TrackedSpan previous in Interlocked.Exchange(ref initialSpans, list))
                {
                    // Keys are compared by reference, so a key passed again in the new batch is
                    // not disposed and keeps working inside its new TrackedSpan.
                    if (!list.Exists(s => s.Key == previous.Key))
                    {
                        previous.Dispose();
                    }
                }
                RaiseSpansChanged();
            }
            catch (Exception ex)
            {
                host?.h(ex);
            }
        }, null);
    }

    /// <summary>
    /// Unknown keys are ignored; removing the active span leaves nothing active rather than
    /// promoting another span.
    /// </summary>
    public void RemoveSpan(IRefactorAction key)
    {
        if (key == null)
        {
            return;
        }
        syncContext.Post(delegate
        {
            try
            {
                if (trackedSpans.TryGetValue(key, out var value))
                {
                    if (value == activeSpan)
                    {
                        activeSpan = null;
                    }
                    trackedSpans.Remove(key);
                    // The key itself is disposed here; the TrackedSpan wrapper is only dropped
                    // from the dictionary.
                    key.Dispose();
                    RaiseSpansChanged();
                }
            }
            catch (Exception ex)
            {
                host?.h(ex);
            }
        }, null);
    }

    /// <summary>
    /// Adds a span only for a key not yet tracked; a key already present keeps its old span and the
    /// range is ignored.
    /// </summary>
    public void UpdateSpan(IRefactorAction key, o94 range)
    {
        if (key == null)
        {
            return;
        }
        syncContext.Post(delegate
        {
            try
            {
                if (!trackedSpans.ContainsKey(key))
                {
                    ITextSnapshot textSnapshot = view.TextSnapshot;
                    // range.b is the start and range.a the length, e.g. b 10 and a 5 track
                    // characters 10 to 14; EdgeInclusive makes text typed at either edge grow the
                    // span.
                    var value = new TrackedSpan(key, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, range.b, range.a), SpanTrackingMode.EdgeInclusive), false);
                    trackedSpans[key] = value;
                    // Keys of type k9 are tracked but never made active.
                    if (!(key is k9))
                    {
                        activeSpan = value;
                    }
                    RaiseSpansChanged();
                }
            }
            catch (Exception ex)
            {
                host?.h(ex);
            }
        }, null);
    }

    /// <summary>
    /// Replaces the span of a key that is already tracked; unknown keys are ignored.
    /// </summary>
    public void TrackSpan(IRefactorAction key, o94 range, bool disabled)
    {
        if (key == null)
        {
            return;
        }
        syncContext.Post(delegate
        {
            try
            {
                bool wasActive = false;
                if (trackedSpans.TryGetValue(key, out var value))
                {
                    if (value == activeSpan)
                    {
                        activeSpan = null;
                        wasActive = true;
                    }
                    bool wasDisabled = value.IsDisabled;
                    value?.Dispose();
                    ITextSnapshot textSnapshot = view.TextSnapshot;
                    var replacement = new TrackedSpan(key, textSnapshot.CreateTrackingSpan(new SnapshotSpan(textSnapshot, range.b, range.a), SpanTrackingMode.EdgeInclusive), disabled);
                    trackedSpans[key] = replacement;
                    // The replacement becomes active only if it is enabled and one of three things
                    // holds: the old span was active, the old span was disabled, or nothing is
                    // active. E.g. re-enabling a disabled span takes over from another active
                    // span, while an enabled span updated as enabled leaves the current active
                    // span alone.
                    if (!disabled && ((wasActive || wasDisabled) || activeSpan == null))
                    {
                        activeSpan = replacement;
                    }
                    RaiseSpansChanged();
                }
            }
            catch (Exception ex)
            {
                host?.h(ex);
            }
        }, null);
    }

    public void Attach(a95 host)
    {
        this.host = host;
        host.n(this);
    }

    public void Detach()
    {
        host?.a();
        host = null;
    }

    /// <summary>
    /// Keeps one tracker per buffer under typeof(x02), replacing a property that is not a
    /// SpanTracker; a tracker found in the buffer keeps the view it was first created with.
    /// </summary>
    public static SpanTracker ForBuffer(ITextView view, ITextBuffer buffer)
    {
        SpanTracker tracker;
        if (buffer.Properties.ContainsProperty(typeof(x02)))
        {
            tracker = buffer.Properties.GetProperty(typeof(x02)) as SpanTracker;
            if (tracker != null)
            {
                return tracker;
            }
            buffer.Properties.RemoveProperty(typeof(x02));
        }
        tracker = new SpanTracker(view);
        buffer.Properties.AddProperty(typeof(x02), tracker);
        return tracker;
    }

    /// <summary>
    /// With activeOnly, at most the active span is returned; otherwise initial spans come first,
    /// then keyed spans in dictionary order.
    /// </summary>
    public List<TrackedSpan> FindIntersecting(IEnumerable<SnapshotSpan> spans, bool activeOnly = false)
    {
        List<TrackedSpan> list = new List<TrackedSpan>();
        if (activeOnly)
        {
            // Copied to a local so the null check and the Intersects call use the same span.
            TrackedSpan active = activeSpan;
            if (active?.Intersects(spans) == true)
            {
                list.Add(active);
            }
        }
        else
        {
            if (initialSpans != null)
            {
                foreach (TrackedSpan item in initialSpans)
                {
                    if (item.Intersects(spans))
                    {
                        list.Add(item);
                    }
                }
            }
            foreach (TrackedSpan value in trackedSpans.Values)
            {
                if (value.Intersects(spans))
                {
                    list.Add(value);
                }
            }
        }
        return list;
    }

    internal List<TrackedSpan> GetOverlapping(SnapshotSpan span)
    {
        return FindIntersecting(new SnapshotSpan[1] { span });
    }

    /// <summary>
    /// Posted rather than raised directly, so listeners get SpansChanged on the GUI thread whatever
    /// thread calls this handler.
    /// </summary>
    private void OnSpanChanged(object sender, EventArgs e)
    {
        syncContext.Post(RaiseSpansChangedCallback, null);
    }

    public event EventHandler<SnapshotSpanEventArgs> SpansChanged
    {
        add
        {
            // Lock-free add: the combined delegate is stored only if the field still holds the
            // value read, otherwise the loop retries with the newer value.
            EventHandler<SnapshotSpanEventArgs> eventHandler = spansChanged;
            EventHandler<SnapshotSpanEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<SnapshotSpanEventArgs> eventHandler3 = (EventHandler<SnapshotSpanEventArgs>)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref spansChanged, eventHandler3, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
        remove
        {
            EventHandler<SnapshotSpanEventArgs> eventHandler = spansChanged;
            EventHandler<SnapshotSpanEventArgs> eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler<SnapshotSpanEventArgs> eventHandler3 = (EventHandler<SnapshotSpanEventArgs>)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref spansChanged, eventHandler3, eventHandler2);
            }
            while ((object)eventHandler != eventHandler2);
        }
    }

    private void RaiseSpansChanged()
    {
        try
        {
            ITextSnapshot textSnapshot = view.TextSnapshot;
            if (textSnapshot != null)
            {
                // The event always covers the whole snapshot, from 0 to its length, so listeners
                // re-query every span rather than a changed range.
                spansChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(textSnapshot, 0, textSnapshot.Length)));
            }
        }
        catch (Exception ex)
        {
            host?.h(ex);
        }
    }

    private void RaiseSpansChangedCallback(object state)
    {
        RaiseSpansChanged();
    }
}
