/*
 * Picks a value editor for a property definition by the runtime type of its binding, and supplies
 * editors that present list, choice and text bindings as property-grid values. A list binding is
 * shown as one string joined by the definition's separator, with a single "<Edit...>" suggestion
 * that opens an editor and returns the new joined string. A choice binding maps stored strings
 * back to its ChoiceItem entries. A text binding passes strings through and can offer one command
 * suggestion. ValueProperty in CustomTypeDescriptor reads and writes each editor through Value,
 * SuggestedValues, SupportsCustomValues and IsDefaultValue.
 */
using Microsoft.Win32;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VisualGDB.Common_GUI.WPF;

#region Various editor wrappers

internal static class PropertyEditorFactory
{
    /// <summary>
    /// The checks run in a fixed order, so a binding matching several of these types gets the first
    /// match; a ListProvider is wrapped in a ListEditorAdapter. A binding that matches none of
    /// them, or is null, yields null, and BindingPropertyBase.Create then produces no property for
    /// it.
    /// </summary>
    public static ValueEditor CreateEditor(PropertyDefinition definition)
    {
        var binding = definition.Binding;

        var list = binding as ListSource;
        if (list != null)
            return new ListValueEditor(list, definition.Separator);
        var listProvider = binding as ListProvider;
        if (listProvider != null)
            return new ListValueEditor(new ListEditorAdapter(listProvider), definition.Separator);
        var choice = binding as ChoiceSource;
        if (choice != null)
            return new ChoiceValueEditor(choice);
        var text = binding as TextSource;
        if(text != null)
            return new ReferenceValueEditor(text);
        return null;
    }

    class ListValueEditor : ValueEditor
    {
        ListSource _list;
        private readonly char _separator;
        private readonly object[] _suggestedValues;

        public ListValueEditor(ListSource list, char separator)
        {
            _list = list;
            _separator = separator;
            // The only suggestion is an EditItem, whose ToString is "<Edit...>", so the grid
            // drop-down shows one entry that leads to EditValue.
            _suggestedValues = new object[] { new EditItem(this) };
        }
        public object[] SuggestedValues
        {
            get { return _suggestedValues; }
        }

        private const string ValueForLastEditor = "<Edit...>";
        
        public object Value
        {
            get { return JoinedValue; }
            set { JoinedValue = value?.ToString(); }
        }

        public string JoinedValue
        {
            // Joins the list's current strings with the separator; for example, entries a and b
            // with ';' give "a;b".
            get { return string.Join(new string(_separator, 1), _list.GetStrings().EnsureNotNull().WhereNotNullArray()); }
            set
            {
                if (value == null)
                    value = "";
                string[] values;
                // When the grid writes back the exact string EditValue last returned, the array
                // EditValue built is reused instead of splitting again, so the list receives what
                // the editor produced even where a split would give different entries.
                if (value == _lastValue)
                    values = _lastValues;
                else
                    values = value.SplitRemovingEmpty(_separator);

                _list.SetStrings(values);
            }
        }

        string _lastValue;
        string[] _lastValues;


        private string EditValue(string value)
        {
            string[] values;
            // If the incoming string is the current joined value, the list's own strings are used
            // instead of a split, so entries that contain the separator keep their form.
            if(value == JoinedValue)
                values = _list.GetStrings().EnsureNotNull().WhereNotNullArray();
            else
                values = value.Split(new[]{_separator}, StringSplitOptions.RemoveEmptyEntries);

            // An IListEditor on the list, or the one behind a ListEditorAdapter, takes precedence;
            // otherwise the generic list window is shown, and a null result from it keeps the
            // original values.
            var listEditor = _list as IListEditor ?? (_list as ListEditorAdapter)?.GetListEditor();
            if (listEditor != null)
                listEditor.ModifyList(ref values, _separator);
            else
                values = ListEditWindow.RunForSimpleList("Edit List", values, _separator) ?? values;

            string newValue = string.Join(new string(_separator, 1), values);
            // Remembering the result lets the JoinedValue setter reuse this array when the same
            // string comes back through Value.
            _lastValues = values;
            _lastValue = newValue;
            return newValue;
        }

        class EditItem : SuggestedItem
        {
            private readonly ListValueEditor _wrapper;

            public EditItem(ListValueEditor wrapper)
            {
                _wrapper = wrapper;
            }

            public string ApplyEdit(string s)
            {
                return _wrapper.EditValue(s);
            }

            /// <summary>
            /// ValueProperty.SetValue calls Resolve with the current value's string, so picking
            /// "&lt;Edit...&gt;" opens the editor on the list as it stands.
            /// </summary>
            string SuggestedItem.Resolve(string s) => ApplyEdit(s);

            public override string ToString()
            {
                return ValueForLastEditor;
            }
        }

        public bool SupportsCustomValues => true;

        /// <summary>
        /// The placeholder text is never a default. A null or empty value counts as an empty list;
        /// any other value is split without dropping empties and compared in order with the default
        /// strings, a null default meaning none. For example, "a;b" against defaults a, b is
        /// default, while "b;a" is not.
        /// </summary>
        public bool IsDefaultValue(object value)
        {
            var str = value?.ToString();

            if (str == ValueForLastEditor)
                return false;

            var parts = string.IsNullOrEmpty(str) ? new string[0] : str.Split(_separator);
            var defaultParts = _list.GetDefaultStrings() ?? new string[0];

            return parts.SequenceEqual(defaultParts);
        }
    }

    class ChoiceValueEditor : ValueEditor
    {
        ChoiceSource _ds;
        private readonly Dictionary<string, ChoiceItem> _knownEntries;

        public ChoiceValueEditor(ChoiceSource dataSource)
        {
            _ds = dataSource;
            // Entries with a null Value are left out. The map is built once here, while
            // SuggestedValues reads the entries again on each call.
            _knownEntries = _ds.GetEntries().EnsureNotNull().Where(e => e.Value != null).ToOverridingDictionary(e => e.Value);
        }

        public object[] SuggestedValues
        {
            get { return _ds.GetEntries().EnsureNotNull().Cast<object>().ToArray(); }
        }

        public object Value
        {
            // Returns the matching ChoiceItem so the grid shows that entry, the raw string when no
            // entry matches, and null when nothing is set.
            get
            {
                string str = _ds.GetCurrentValue();
                if(str == null)
                    return null;
                if (_knownEntries.TryGetValue(str, out var opt))
                    return opt;

                return str;
            }
            set
            {
                if(value is ChoiceItem)
                {
                    var option = (ChoiceItem)value;
                    _ds.SetCurrentValue(option.Value);
                }
                else
                    _ds.SetCurrentValue(value != null ? value.ToString() : null);
            }
        }

        public bool SupportsCustomValues => _ds.SupportsCustomValues();

        public bool IsDefaultValue(object value)
        {
            // A null default Value is compared as "", so with such a default both an empty string
            // and an item whose Value is "" count as default. Any other non-string object is never
            // default; only null is.
            if (value is ChoiceItem option)
                return option.Value == (_ds.GetDefaultValue().Value ?? "");
            if (value is string str)
                return str == (_ds.GetDefaultValue().Value ?? "");
            return value == null;
        }
    }

    class ReferenceValueEditor : ValueEditor
    {
        readonly TextSource _source;

        public ReferenceValueEditor(TextSource source)
        {
            _source = source;
        }

        public object[] SuggestedValues
        {
            // Only a CommandSource with non-null command text yields a suggestion; null makes the
            // converter report that no standard values are supported.
            get
            {
                if(_source is CommandSource command)
                {
                    var text = command.GetCommandText();
                    if (text != null)
                        return new object[] { new ReferenceItem(this, command, text) };
                }
                return null;
            }
        }

        public object Value
        {
            get
            {
                return _source.GetCurrentValue();
            }
            set
            {
                _source.SetCurrentValue(value != null ? value.ToString() : null);
            }
        }

        public bool SupportsCustomValues => true;

        public bool IsDefaultValue(object value)
        {
            // Compares the default text with the value's string form; a null value matches only a
            // null default.
            return _source.GetDefaultText() == (value != null ? value.ToString() : null);
        }

        class ReferenceItem : SuggestedItem
        {
            private readonly ReferenceValueEditor _owner;
            private readonly CommandSource _command;
            private readonly string _text;

            public ReferenceItem(ReferenceValueEditor owner, CommandSource command, string text)
            {
                _owner = owner;
                _command = command;
                _text = text;
            }

            public override string ToString()
            {
                return _text;
            }

            /// <summary>
            /// Delegates to the command with the current value's string, and the command's result
            /// becomes the new value.
            /// </summary>
            public string Resolve(string s)
            {
                return _command.Resolve(s);
            }
        }
    }
}

#endregion
