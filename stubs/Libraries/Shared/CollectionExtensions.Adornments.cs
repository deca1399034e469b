// Stand-in for the core library's collection helpers (Dravidor.Core.Tools) that the editor adornments call.
using System.Collections.Generic;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        /// <summary>The value stored under the key, after storing a new one when there was none.</summary>
        public static V GetOrInsertNew<K, V>(this IDictionary<K, V> dictionary, K key) where V : new()
        {
            if (!dictionary.TryGetValue(key, out V value))
                dictionary[key] = value = new V();
            return value;
        }
    }
}
