// Stand-in for the AI engine's changeset model (the blocks, lines and spans of a proposed change, and its edit items), which no registry serves.
using System;
using System.Collections.Generic;
using DravidorDevTools.Editor.Coordinates;

/// <summary>Where a change lies: e/j are the start and length in the old text, h/f in the new one.</summary>
public partial struct ChangeSpan
{
    public int e;
    public int j;
    public int h;
    public int f;

    /// <summary>The end in the new text.</summary>
    public int a() => h + f;
}

public enum TextFormatKind
{
    Original,
    Display,
}

/// <summary>One line of a text of a changeset.</summary>
public partial class ChangesetTextSource
{
    public readonly string Text;

    /// <summary>The line as it was written, or with its tabs expanded for display.</summary>
    public string a(TextFormatOptions options, TextFormatKind kind) => kind == TextFormatKind.Display ? options.g(Text) : Text;
}

/// <summary>One side of a changeset: g holds its lines (each with its line break), e how they are displayed.</summary>
public partial class ChangesetText
{
    public ChangesetTextSource[] g;
    public TextFormatOptions e;

    /// <summary>The line count.</summary>
    public int b() => g.Length;
}

/// <summary>A revision of a line recorded by the engine.</summary>
public partial struct ChangesetEdit
{
}

/// <summary>The changes the assistant proposes for one file: e is the old text, f1 the new one, j the blocks.</summary>
public partial class ChangesetModel
{
    public ChangesetText e;
    public ChangesetText f1;
    public List<ChangesetBlock> j = new List<ChangesetBlock>();
}

public partial class EditChangedArgs : EventArgs
{
}

public partial class EditBrush
{
}

public delegate void EditChangedHandler<TSender, TArgs>(TSender sender, TArgs args);

/// <summary>A suggested edit that the user accepts or rejects.</summary>
public partial interface IEditItem
{
    bool IsEnabled { get; }
    event EditChangedHandler<IEditItem, EditChangedArgs> Changed;
    EditBrush GetBrush();
}

/// <summary>A part of a changeset, with the edit items made for it.</summary>
public partial class EditCollection
{
    public readonly List<IEditItem> Items = new List<IEditItem>();

    /// <summary>Registers an edit item.</summary>
    public void l(IEditItem item) => Items.Add(item);
}

public partial class ChangesetBlock : EditCollection
{
    /// <summary>Forgets the edit items made for the block before they are made again.</summary>
    public void m_2_2_2() => Items.Clear();
}

/// <summary>Lines removed (b.j old lines from b.e) and added (b.f new lines from b.h) as a whole.</summary>
public partial class ChangesetInsertionBlock : ChangesetBlock
{
    public ChangeSpan b;
}

/// <summary>A line changed within itself: line g of the old text became line m of the new one.</summary>
public partial class ChangesetLine : ChangesetBlock
{
    public int m;
    public int g;
    public List<f> e = new List<f>();

    /// <summary>One change of the line: a gives its columns in the old (e, j) and new (h, f) line.</summary>
    public partial class f : EditCollection
    {
        public ChangeSpan a;
        public ChangesetEdit? Revision;

        /// <summary>Gives the revision when the change is one.</summary>
        public bool d(ref ChangesetEdit revision)
        {
            if (Revision == null)
                return false;
            revision = Revision.Value;
            return true;
        }
    }

    /// <summary>The old or new text of the line.</summary>
    public string b(ChangesetModel model, bool old) => (old ? model.e.g[g] : model.f1.g[m]).Text;

    /// <summary>The text of one side of the line for a diff popup, padded to the given width.</summary>
    public Dravidor.GUI.Portable.Controls.Specialized.SimpleDiffPopup.DiffText o(string text, bool old, int width)
        => new Dravidor.GUI.Portable.Controls.Specialized.SimpleDiffPopup.DiffText(text.TrimEnd('\r', '\n').PadRight(width));
}
