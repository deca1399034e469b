// Stand-in for the core library's helpers (Dravidor.Core.Tools: the collection extensions not in Commands/DataExtensions.Commands.cs, NameHelper, DisposableGroup, AttributeReflector, EnumTypeConverter) that the property pages use, which no registry serves.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        public static string[] SplitRemovingEmpty(this string text, char separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Like ToDictionary, but a later item with the same key replaces the earlier one instead of throwing.</summary>
        public static Dictionary<TKey, TSource> ToOverridingDictionary<TKey, TSource>(this IEnumerable<TSource> items, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
        {
            var result = new Dictionary<TKey, TSource>(comparer ?? EqualityComparer<TKey>.Default);
            foreach (var item in items)
                result[keySelector(item)] = item;
            return result;
        }
    }

    public static partial class NameHelper
    {
        [Flags]
        public enum NameOptions
        {
            None = 0,
            /// <summary>Replace spaces and punctuation.</summary>
            Punctuation = 1,
            /// <summary>Make sure the name does not start with a digit.</summary>
            LeadingDigit = 2,
            All = Punctuation | LeadingDigit,
        }

        /// <summary>Turns a display name into an identifier: characters other than letters, digits and '_' become '_'.</summary>
        public static string ReplaceCharacters(string name, NameOptions options)
        {
            var result = new StringBuilder(name.Length + 1);
            foreach (var c in name)
                result.Append((options & NameOptions.Punctuation) != 0 && !char.IsLetterOrDigit(c) && c != '_' ? '_' : c);
            if ((options & NameOptions.LeadingDigit) != 0 && result.Length > 0 && char.IsDigit(result[0]))
                result.Insert(0, '_');
            return result.ToString();
        }
    }

    /// <summary>Disposes a set of objects together. The set is taken at construction; null entries are skipped.</summary>
    public partial class DisposableGroup : IDisposable
    {
        readonly IDisposable[] _items;

        public DisposableGroup(IEnumerable<IDisposable> items)
        {
            _items = items.ToArray();
        }

        public void Dispose()
        {
            foreach (var item in _items)
                item?.Dispose();
        }
    }

    /// <summary>Gives the attributes that a property grid shows for a reflected property.</summary>
    public partial class AttributeReflector
    {
        static readonly AttributeReflector Default = new AttributeReflector();

        public static AttributeReflector Get(PropertyInfo property) => Default;

        public IEnumerable<Attribute> GetAttributes(PropertyInfo property)
        {
            return property.GetCustomAttributes(true).OfType<Attribute>();
        }
    }

    /// <summary>Lists an enum's browsable values and shows each by its [Description], when it has one, else by its name.</summary>
    public partial class EnumTypeConverter : TypeConverter
    {
        readonly Dictionary<object, string> _names = new Dictionary<object, string>();

        public EnumTypeConverter(Type enumType)
        {
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
                    continue;
                _names[field.GetValue(null)] = field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? field.Name;
            }
        }

        public bool HasValues => _names.Count > 0;

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) => new StandardValuesCollection(_names.Keys.ToArray());

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (var pair in _names)
                    if (pair.Value == text)
                        return pair.Key;
                throw new FormatException("'" + text + "' is not one of the allowed values");
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && _names.TryGetValue(value, out var name))
                return name;
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
