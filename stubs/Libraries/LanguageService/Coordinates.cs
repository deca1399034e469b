// Stands in for the editor library's coordinates and editor-view contracts (DravidorDevTools.Editor.Coordinates).
using System;

namespace DravidorDevTools.Editor.Coordinates
{
    /// <summary>A 0-based line and character offset in a text buffer.</summary>
    public partial struct SourceCoordinates : IComparable<SourceCoordinates>
    {
        public int Line;
        public int CharOffset;

        public static readonly SourceCoordinates Invalid = new SourceCoordinates(-1, -1);

        public SourceCoordinates(int line, int charOffset)
        {
            Line = line;
            CharOffset = charOffset;
        }

        public bool IsValid => Line >= 0 && CharOffset >= 0;

        public int CompareTo(SourceCoordinates other) => Line != other.Line ? Line.CompareTo(other.Line) : CharOffset.CompareTo(other.CharOffset);

        public static bool operator ==(SourceCoordinates a, SourceCoordinates b) => a.Line == b.Line && a.CharOffset == b.CharOffset;
        public static bool operator !=(SourceCoordinates a, SourceCoordinates b) => !(a == b);
        public static bool operator <(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) < 0;
        public static bool operator >(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) > 0;
        public static bool operator <=(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) <= 0;
        public static bool operator >=(SourceCoordinates a, SourceCoordinates b) => a.CompareTo(b) >= 0;

        public override bool Equals(object obj) => obj is SourceCoordinates c && c == this;
        public override int GetHashCode() => Line * 397 ^ CharOffset;
        public override string ToString() => $"{Line}:{CharOffset}";
    }

    /// <summary>A range of a text buffer: the start is included, the end is not.</summary>
    public partial struct SourceRange
    {
        public SourceCoordinates InclusiveStart;
        public SourceCoordinates ExclusiveEnd;

        public static readonly SourceRange Invalid = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
        public static readonly SourceRange EntireDocument = new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue));

        public SourceRange(SourceCoordinates inclusiveStart, SourceCoordinates exclusiveEnd)
        {
            InclusiveStart = inclusiveStart;
            ExclusiveEnd = exclusiveEnd;
        }

        public bool IsValid => InclusiveStart.IsValid && ExclusiveEnd.IsValid;

        public bool Contains(SourceCoordinates position) => position >= InclusiveStart && position < ExclusiveEnd;

        public SourceRange OrderAscending() => InclusiveStart <= ExclusiveEnd ? this : new SourceRange(ExclusiveEnd, InclusiveStart);

        public override string ToString() => $"{InclusiveStart}-{ExclusiveEnd}";
    }

    /// <summary>An editor view of a source file, as the language extension sees it.</summary>
    public partial interface SourceView
    {
    }

    public partial interface ISourceFileEditorWithSnippets
    {
    }

    public partial interface IOpenedSourceFileEditor
    {
    }

    public partial interface ITextSource
    {
    }

    public partial interface ILineSource
    {
    }

    public partial class TextChangeInfo
    {
    }

    public partial class EditOperation
    {
    }

    public partial class SourceMarker
    {
    }

    /// <summary>A completion popup of its own that may replace the IDE's list.</summary>
    public partial class CustomPresenterFactory
    {
        /// <summary>The IDE's list is used unless the popup is enabled.</summary>
        public bool IsEnabled { get; set; }
    }
}
