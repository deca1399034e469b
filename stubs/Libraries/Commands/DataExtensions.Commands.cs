// Stand-in for the core library's collection and enum helpers (Dravidor.Core.Tools): the members the command files call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
            => dict.TryGetValue(key, out var value) ? value : default(TValue);

        /// <summary>The value stored under the key, or the one <paramref name="create"/> makes from the key, stored first.</summary>
        public static TValue GetOrInsert<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> create)
        {
            if (!dict.TryGetValue(key, out var value))
                dict[key] = value = create(key);
            return value;
        }

        public static IEnumerable<T> AppendSlow<T>(this IEnumerable<T> items, T item) => items.Concat(new[] { item });

        /// <summary>The element at the index, or the default value when the array is null or the index is out of range.</summary>
        public static T TryGet<T>(this T[] items, int index)
            => items != null && index >= 0 && index < items.Length ? items[index] : default(T);

        public static T[] WhereNotNullArray<T>(this IEnumerable<T> items) where T : class => items.Where(i => i != null).ToArray();
    }

    public static partial class NullableHelper
    {
        /// <summary>
        /// The number of IDs that a dynamic list starting at <paramref name="value"/> owns: the
        /// distance to the next larger value of the enum, or null when none is larger.
        /// </summary>
        public static int? b<T>(T value) where T : struct
        {
            long start = Convert.ToInt64(value);
            long[] larger = Enum.GetValues(typeof(T)).Cast<object>().Select(Convert.ToInt64).Where(v => v > start).ToArray();
            return larger.Length == 0 ? (int?)null : (int)(larger.Min() - start);
        }
    }
}
