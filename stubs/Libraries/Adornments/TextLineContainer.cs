// Stand-in for the GUI library's panels that show one row per visible editor line (ITextLineContainer and its layout records), which no registry serves.
using System;
using System.Windows;

/// <summary>Base of the objects that host child panels.</summary>
public partial class ObservableChildContainer
{
}

/// <summary>A panel above an editor that draws one row per visible text line.</summary>
public partial interface ITextLineContainer
{
    FrameworkElement Element { get; }
    event EventHandler Disposed;
    void OnDocumentLayoutChanged(LineCountChange[] changes, MappedTextLine[] lines);
}

/// <summary>A visible text line, in the panel's coordinates.</summary>
public partial struct MappedTextLine
{
    public double Top;
    public double Height;
    public int LineNumber;
}

/// <summary>Lines added (or removed, when negative) by an edit starting at a line.</summary>
public partial struct LineCountChange
{
    public int FirstLine;
    public int AddedLines;
    public bool StartsOutside;
}
