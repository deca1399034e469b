// Stand-in for the plug-in library's property model (property definitions, their value sources and editors), which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>An object that describes its own properties to a property page, instead of having them reflected.</summary>
public partial interface IPropertyProvider
{
    IEnumerable<PropertyDefinition> GetProperties();
}

/// <summary>One property of an <see cref="IPropertyProvider"/>: its names and the source (Binding) that holds its value.</summary>
public partial class PropertyDefinition
{
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>Separates the items of a list value; 0 means not set.</summary>
    public char Separator { get; set; }
    /// <summary>A ListSource, ListProvider, ChoiceSource or TextSource.</summary>
    public object Binding { get; set; }
}

/// <summary>Edits one value for the property grid.</summary>
public partial interface ValueEditor
{
    object[] SuggestedValues { get; }
    object Value { get; set; }
    bool SupportsCustomValues { get; }
    bool IsDefaultValue(object value);
}

/// <summary>A drop-down entry that computes the new value from the current text when chosen.</summary>
public partial interface SuggestedItem
{
    string Resolve(string current);
}

public partial interface ListSource
{
    string[] GetStrings();
    void SetStrings(string[] values);
    string[] GetDefaultStrings();
}

/// <summary>A list value held as an array of items.</summary>
public partial interface ListProvider
{
    string[] Items { get; set; }
    string[] DefaultItems { get; }
}

/// <summary>Edits a list in a dialog of its own; the values are replaced when the user accepts.</summary>
public partial interface IListEditor
{
    void ModifyList(ref string[] values, char separator);
}

/// <summary>Presents a <see cref="ListProvider"/> as a <see cref="ListSource"/>.</summary>
public partial class ListEditorAdapter : ListSource
{
    readonly ListProvider _provider;

    public ListEditorAdapter(ListProvider provider)
    {
        _provider = provider;
    }

    public string[] GetStrings() => _provider.Items;

    public void SetStrings(string[] values) => _provider.Items = values;

    public string[] GetDefaultStrings() => _provider.DefaultItems;

    /// <summary>The provider's own list editor, if it has one.</summary>
    public IListEditor GetListEditor() => _provider as IListEditor;
}

public partial interface ChoiceSource
{
    IEnumerable<ChoiceItem> GetEntries();
    string GetCurrentValue();
    void SetCurrentValue(string value);
    bool SupportsCustomValues();
    ChoiceItem GetDefaultValue();
}

/// <summary>One choice: the stored value and the text shown for it.</summary>
public partial class ChoiceItem
{
    public string Value { get; set; }
    public string Text { get; set; }

    public override string ToString() => Text ?? Value;
}

public partial interface TextSource
{
    string GetCurrentValue();
    void SetCurrentValue(string value);
    string GetDefaultText();
}

/// <summary>A text value with a command (such as Browse) that computes a new value from the current one.</summary>
public partial interface CommandSource : TextSource
{
    string GetCommandText();
    string Resolve(string current);
}

/// <summary>An object that groups the writes of one Apply; the returned scope ends the group.</summary>
public partial interface ICommitScopeHost
{
    IDisposable CreateCommitScope();
}

/// <summary>An object told before a page reads its values.</summary>
public partial interface IPreLoadable
{
    void BeforeLoad();
}

/// <summary>An object shown on a property page, with its class and component names.</summary>
public partial class ObjectHolder
{
    public object Instance { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
}

public partial class ValueBinding
{
}
