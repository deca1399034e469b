// Stand-in for the core library's dictionary helpers (Dravidor.Core.Tools.DataExtensions), which no registry serves.
using System;
using System.Collections.Generic;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        /// <summary>Builds a dictionary where a later item with the same key replaces an earlier one.</summary>
        public static Dictionary<TKey, TValue> ToOverridingDictionary<TKey, TValue, TSource>(this IEnumerable<TSource> items, Func<TSource, TKey> key, Func<TSource, TValue> value, IEqualityComparer<TKey> comparer = null)
        {
            var result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
            foreach (var item in items)
                result[key(item)] = value(item);
            return result;
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}
