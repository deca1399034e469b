// Stands in for the core library's collection helpers (Dravidor.Core.Tools): the member the debugger integration calls.
using System.Collections.Generic;

namespace Dravidor.Core.Tools
{
	public static partial class DataExtensions
	{
		/// <summary>The value stored under the key, or a new one, stored first.</summary>
		public static TValue GetOrInsertNew<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key) where TValue : new()
		{
			if (!dict.TryGetValue(key, out var value))
				dict[key] = value = new TValue();
			return value;
		}
	}
}
