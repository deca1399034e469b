// Stand-in for the GUI library's advanced scroll bar (Dravidor.GUI.Portable.AdvancedEditor), which no registry serves.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public class ScrollBarTheme
    {
    }

    public class OverlayAttributes
    {
        public Brush Fill;
    }

    /// <summary>A block of the scroll bar, in pixels from its top.</summary>
    public class VisualOverlayBlock
    {
        public int Start;
        public int Length;
        public OverlayAttributes Attributes;
    }

    public interface IVisualScrollBarOverlayModel
    {
        IEnumerable<VisualOverlayBlock> GetHighlightBlocks(int heightInPixels, int totalLines, ScrollBarTheme theme);
    }

    public static class AdvancedScrollBar
    {
        public static void DrawOverlayBlock(DrawingContext drawingContext, Rect rect, OverlayAttributes attributes)
        {
            drawingContext.DrawRectangle(attributes?.Fill, null, rect);
        }
    }
}
