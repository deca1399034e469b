// Stand-in for the GUI library's advanced scroll bar (Dravidor.GUI.Portable.AdvancedEditor): overlay blocks in rows, mapped to pixels and drawn; no registry serves it.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable.AdvancedEditor.Extensions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public partial class ScrollBarTheme
    {
    }

    public partial class OverlayAttributes
    {
        public Brush Fill;
    }

    /// <summary>A block of the scroll bar, in pixels from its top.</summary>
    public partial class VisualOverlayBlock
    {
        public int Start;
        public int Length;
        public OverlayAttributes Attributes;
    }

    public partial interface IVisualScrollBarOverlayModel
    {
        IEnumerable<VisualOverlayBlock> GetHighlightBlocks(int heightInPixels, int totalLines, ScrollBarTheme theme);
    }

    /// <summary>What the rows of a diff show on the scroll bar.</summary>
    public enum OverlayBlockType
    {
        None,
        AddedLines,
        RemovedLines,
        AddedText,
        RemovedText,
        ChangedText,
        Mixed,
    }

    /// <summary>Rows firstRow..firstRow+rowCount-1 of the document, of one type.</summary>
    public partial class OverlayBlock<T>
    {
        public readonly T Type;
        public readonly int FirstRow;
        public readonly int RowCount;

        public OverlayBlock(T type, int firstRow, int rowCount)
        {
            Type = type;
            FirstRow = firstRow;
            RowCount = rowCount;
        }
    }

    public static partial class AdvancedScrollBar
    {
        public static void DrawOverlayBlock(DrawingContext drawingContext, Rect rect, OverlayAttributes attributes)
        {
            drawingContext.DrawRectangle(attributes?.Fill, null, rect);
        }

        /// <summary>The type of rows that show two types at once: one when the other is None or the same, else Mixed.</summary>
        public static OverlayBlockType CombineDiffOverlayTypes(OverlayBlockType a, OverlayBlockType b)
        {
            if (a == OverlayBlockType.None || a == b)
                return b;
            return b == OverlayBlockType.None ? a : OverlayBlockType.Mixed;
        }

        /// <summary>The fill of each type of diff block, from the theme's colours.</summary>
        public partial class DiffOverlayAttributeManager
        {
            readonly Dictionary<OverlayBlockType, OverlayAttributes> _attributes = new Dictionary<OverlayBlockType, OverlayAttributes>();

            public DiffOverlayAttributeManager(CommonColors colors)
            {
                _attributes[OverlayBlockType.AddedLines] = _attributes[OverlayBlockType.AddedText] = new OverlayAttributes { Fill = colors.AddedBrush };
                _attributes[OverlayBlockType.RemovedLines] = _attributes[OverlayBlockType.RemovedText] = new OverlayAttributes { Fill = colors.RemovedBrush };
                _attributes[OverlayBlockType.ChangedText] = _attributes[OverlayBlockType.Mixed] = new OverlayAttributes { Fill = colors.ChangedBrush };
            }

            public OverlayAttributes GetAttributes(OverlayBlockType type) => _attributes.TryGetValue(type, out var a) ? a : null;
        }
    }

    /// <summary>The theme's colours of added, removed and changed text.</summary>
    public partial class CommonColors
    {
        public Brush AddedBrush = Brushes.SeaGreen;
        public Brush RemovedBrush = Brushes.IndianRed;
        public Brush ChangedBrush = Brushes.SteelBlue;
    }

    /// <summary>Turns blocks in document rows into blocks in scroll-bar pixels.</summary>
    public static partial class ScrollBarOverlayAdapter
    {
        public static IVisualScrollBarOverlayModel Wrap<T>(IHighlightSource<T> source, AdvancedScrollBar.DiffOverlayAttributeManager attributes) where T : struct
            => new Adapter<T>(source, attributes);

        class Adapter<T> : IVisualScrollBarOverlayModel where T : struct
        {
            readonly IHighlightSource<T> _source;
            readonly AdvancedScrollBar.DiffOverlayAttributeManager _attributes;

            public Adapter(IHighlightSource<T> source, AdvancedScrollBar.DiffOverlayAttributeManager attributes)
            {
                _source = source;
                _attributes = attributes;
            }

            /// <summary>
            /// Row r of n rows starts at pixel r * height / n; every block is at least one pixel high.
            /// Blocks of types without attributes (None) are left out.
            /// </summary>
            public IEnumerable<VisualOverlayBlock> GetHighlightBlocks(int heightInPixels, int totalLines, ScrollBarTheme theme)
            {
                if (totalLines <= 0 || heightInPixels <= 0)
                    yield break;
                foreach (var block in _source.GetHighlightBlocks().ToList())
                {
                    var attributes = _attributes.GetAttributes((OverlayBlockType)(object)block.Type);
                    if (attributes == null)
                        continue;
                    int start = (int)((long)block.FirstRow * heightInPixels / totalLines);
                    int end = (int)((long)(block.FirstRow + block.RowCount) * heightInPixels / totalLines);
                    yield return new VisualOverlayBlock { Start = start, Length = System.Math.Max(1, end - start), Attributes = attributes };
                }
            }
        }
    }
}

namespace Dravidor.GUI.Portable.AdvancedEditor.Extensions
{
    /// <summary>Blocks of rows to highlight; Generation changes whenever they do.</summary>
    public partial interface IHighlightSource<T>
    {
        int Generation { get; }
        IEnumerable<Dravidor.GUI.Portable.AdvancedEditor.OverlayBlock<T>> GetHighlightBlocks();
    }

    public abstract partial class HighlightSourceBase<T>
    {
    }
}
