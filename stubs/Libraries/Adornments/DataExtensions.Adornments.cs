// Stand-in for the core library's collection helpers (Dravidor.Core.Tools) and preference store: the members the editor adornments call.
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        /// <summary>The element at the index, or the default value when the list is null or the index is out of range.</summary>
        public static T TryGet<T>(this IList<T> items, int index)
            => items != null && index >= 0 && index < items.Count ? items[index] : default(T);

        public static T[] Slice<T>(this T[] items, int start, int count) => items.Skip(start).Take(count).ToArray();
    }

    public partial class ReviewPreferenceSource<T>
    {
        /// <summary>The current preferences.</summary>
        public T a_4() => GetValue();

        /// <summary>The preferences to change before saving them.</summary>
        public T c_2_2() => GetValue();

        /// <summary>Saves the preferences (they are kept in memory).</summary>
        public void b_2_2()
        {
        }
    }
}

namespace VisualGDB
{
    public partial interface IFontsAndColorsReader
    {
        /// <summary>The editor's font and colours.</summary>
        VisualGDB.VSPackage.FontAndColorInfo b_2();
    }
}

namespace VisualGDB.VSPackage
{
    /// <summary>The editor's text font (d, null when unknown), its size in pixels (g) and its foreground (b).</summary>
    public partial class EditorFontInfo
    {
        public System.Windows.Media.Typeface d;
        public double g;
        public System.Windows.Media.Color b;
    }

    public partial struct FontAndColorInfo
    {
        public EditorFontInfo u;
    }
}
