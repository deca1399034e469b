// Stand-in for the core library's collection helpers (Dravidor.Core.Tools) and settings types, which no registry serves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core.Tools
{
    public static class CollectionExtensions
    {
        public static IEnumerable<T> EnsureNotNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static T[] EnsureNotNull<T>(this T[] items) => items ?? new T[0];

        public static bool IsNullOrEmpty<T>(this ICollection<T> items) => items == null || items.Count == 0;
    }
}

namespace Dravidor.Core.Settings
{
    public enum YesNoAsk
    {
        Ask,
        Yes,
        No,
    }
}

/// <summary>Names the section of the settings store that holds a preferences class.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SettingsSectionAttribute : Attribute
{
    public SettingsSectionAttribute(string path)
    {
    }
}
