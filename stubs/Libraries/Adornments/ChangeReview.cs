// Stand-in for the GUI library's change-review pieces (navigation bar and its model, diff popup, brushes, text helpers, pane content) and the review context's members, which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DravidorDevTools.Editor.Coordinates;

/// <summary>The model of the review navigation bar: next/previous, accept/reject, confirm or revert all.</summary>
public partial interface dl
{
    string DocumentName { get; }
    bool IsCollapsedFlag { get; set; }
    bool HasChanges { get; set; }
    int EditCount { get; }
    bool CanMoveNext { get; }
    event EventHandler EditsChanged;
    event EventHandler SelectionChanged;
    void RevertEdits(bool revert);
    void ExecuteCommand(EditorCommand command);
    void NavigateEdit(bool backward, SourceCoordinates? selectionStart = null);
    void RaiseCommand(EditorCommand command);
}

/// <summary>Marks a type shown in the debugger by its fields.</summary>
[AttributeUsage(AttributeTargets.All)]
public partial class dcAttribute : Attribute
{
}

/// <summary>The commands that end a review: b confirms every remaining edit.</summary>
public static partial class CommandTarget
{
    public static readonly EditorCommand b = new EditorCommand();
}

/// <summary>A popup that builds its content when shown.</summary>
public partial interface PopupContent
{
    object a_2();
}

/// <summary>The title (a) and calibration (b) parts of the review bar.</summary>
public partial struct PaneContent
{
    public object a;
    public object b;
}

public partial class ChangeReviewContext
{
    public PaneContent Pane;

    /// <summary>Raised when the display settings of the review change.</summary>
    public event EventHandler SettingsChanged;

    /// <summary>The parts of the review bar.</summary>
    public PaneContent e_2() => Pane;

    public void a_2(EventHandler handler) => SettingsChanged += handler;

    public void h_2(EventHandler handler) => SettingsChanged -= handler;
}

/// <summary>String helpers.</summary>
public static partial class xt3
{
    /// <summary>Joins lines with line breaks (and one after the last, when asked).</summary>
    public static string j1(IEnumerable<string> lines, bool trailingBreak)
    {
        string text = string.Join("\n", lines.Select(l => l.TrimEnd('\r', '\n')));
        return trailingBreak ? text + "\n" : text;
    }
}

/// <summary>The diff colours: d for removed text, o for added text.</summary>
public static partial class ox
{
    public static Color d() => Color.FromRgb(0xF4, 0x43, 0x36);

    public static Color o() => Color.FromRgb(0x4C, 0xAF, 0x50);
}

public enum DiffTextKind
{
    None,
    Removed,
    Added,
}

namespace DravidorDevTools.Tools
{
    public static partial class PathFormatter
    {
        /// <summary>The name of a file for display.</summary>
        public static string f(string path) => System.IO.Path.GetFileName(path);
    }

    public static partial class TextNormalizer
    {
        /// <summary>The text without trailing blanks and line breaks (null stays null).</summary>
        public static string c(string text) => text?.TrimEnd();
    }
}

namespace Dravidor.GUI.Portable.Tools
{
    public static partial class GUITools
    {
        public static Brush ToBrush(Color color, int alpha) => new SolidColorBrush(Color.FromArgb((byte)alpha, color.R, color.G, color.B));
    }
}

namespace Dravidor.GUI.Portable.Controls.Specialized
{
    /// <summary>Brushes of a colored text block, one pair per value of an enum.</summary>
    public partial class ColoredTextBlockBrushes
    {
        public readonly BrushPair[] BrushesByType;

        public ColoredTextBlockBrushes(Type kindType, int count)
        {
            BrushesByType = new BrushPair[count];
        }

        public partial class BrushPair
        {
            public readonly Brush Foreground;

            public BrushPair(Brush background, Brush foreground)
            {
                Foreground = foreground;
            }
        }
    }

    /// <summary>A popup with the old and new text of some lines, one row each.</summary>
    public partial class SimpleDiffPopup : ItemsControl
    {
        public partial class DiffText
        {
            public readonly string Text;

            public DiffText(string text)
            {
                Text = text;
            }
        }

        public partial class DiffLine
        {
            public readonly DiffText Old;
            public readonly DiffText New;

            public DiffLine(DiffText old, DiffText @new)
            {
                Old = old;
                New = @new;
            }
        }

        public SimpleDiffPopup(DiffLine[] lines, ColoredTextBlockBrushes brushes)
        {
            foreach (DiffLine line in lines)
            {
                Items.Add(new TextBlock { Text = line.Old.Text, Foreground = brushes.BrushesByType[(int)DiffTextKind.Removed]?.Foreground });
                Items.Add(new TextBlock { Text = line.New.Text, Foreground = brushes.BrushesByType[(int)DiffTextKind.Added]?.Foreground });
            }
        }
    }
}

namespace DravidorDevGUI.Editor
{
    /// <summary>The bar above a reviewed file: its name, the edit count and the review commands.</summary>
    public partial class ChangesetNavigationBar : ContentControl
    {
        public ChangesetNavigationBar(dl model, bool showDocumentName)
        {
            Content = showDocumentName ? model.DocumentName : null;
        }
    }
}
