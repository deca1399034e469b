// Stand-in for the IDE's (non-WPF) text view over one buffer, where a test plays the editor.
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace Ide
{
    /// <summary>A view that shows its buffer's current snapshot; it has no layout, caret or selection.</summary>
    public partial class TextView : ITextView
    {
        public TextView(ITextBuffer buffer)
        {
            TextBuffer = buffer;
        }

        public PropertyCollection Properties { get; } = new PropertyCollection();
        public ITextBuffer TextBuffer { get; }
        public ITextSnapshot TextSnapshot => TextBuffer.CurrentSnapshot;
        public ITextSnapshot VisualSnapshot => TextBuffer.CurrentSnapshot;
        public bool IsClosed { get; private set; }

        public event EventHandler Closed;
#pragma warning disable CS0067
        public event EventHandler GotAggregateFocus;
        public event EventHandler<TextViewLayoutChangedEventArgs> LayoutChanged;
        public event EventHandler LostAggregateFocus;
        public event EventHandler<MouseHoverEventArgs> MouseHover;
        public event EventHandler ViewportHeightChanged;
        public event EventHandler ViewportLeftChanged;
        public event EventHandler ViewportWidthChanged;
#pragma warning restore CS0067

        public void Close()
        {
            IsClosed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        public IBufferGraph BufferGraph => throw new NotSupportedException();
        /// <summary>
        /// Caret, Selection, Options and the layout members throw in this stub, and LineHeight and
        /// the viewport sizes are fixed numbers; the editor's view computes them from its layout.
        /// </summary>
        public ITextCaret Caret => throw new NotSupportedException();
        public bool HasAggregateFocus => false;
        public bool InLayout => false;
        public bool IsMouseOverViewOrAdornments => false;
        public double LineHeight => 15;
        public double MaxTextRightCoordinate => 0;
        public IEditorOptions Options => throw new NotSupportedException();
        public ITrackingSpan ProvisionalTextHighlight { get; set; }
        public ITextViewRoleSet Roles => throw new NotSupportedException();
        public ITextSelection Selection => throw new NotSupportedException();
        public ITextDataModel TextDataModel => throw new NotSupportedException();
        public ITextViewLineCollection TextViewLines => throw new NotSupportedException();
        public ITextViewModel TextViewModel => throw new NotSupportedException();
        public double ViewportBottom => 0;
        public double ViewportHeight => 0;
        public double ViewportLeft { get; set; }
        public double ViewportRight => 0;
        public double ViewportTop => 0;
        public double ViewportWidth => 0;
        public IViewScroller ViewScroller => throw new NotSupportedException();

        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo) => throw new NotSupportedException();
        public void DisplayTextLineContainingBufferPosition(SnapshotPoint bufferPosition, double verticalDistance, ViewRelativePosition relativeTo, double? viewportWidthOverride, double? viewportHeightOverride) => throw new NotSupportedException();
        /// <summary>
        /// Always one character here; the editor returns the whole text element, such as a
        /// surrogate pair.
        /// </summary>
        public SnapshotSpan GetTextElementSpan(SnapshotPoint point) => new SnapshotSpan(point, 1);
        public ITextViewLine GetTextViewLineContainingBufferPosition(SnapshotPoint bufferPosition) => throw new NotSupportedException();
        public void QueueSpaceReservationStackRefresh()
        {
        }
    }
}
