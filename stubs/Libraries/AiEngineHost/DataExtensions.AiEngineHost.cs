// Stand-in for the core library's collection helpers (Dravidor.Core.Tools): the members the AI engine host calls.
using System;
using System.Linq;

namespace Dravidor.Core.Tools
{
    public static partial class DataExtensions
    {
        public static T[] EnsureNotNull<T>(T[] items) => items ?? new T[0];

        public static T[] ArrayWhere<T>(this T[] items, Func<T, bool> predicate) => items.Where(predicate).ToArray();

        public static TResult[] ArraySelect<T, TResult>(this T[] items, Func<T, TResult> selector) => items.Select(selector).ToArray();
    }
}
