// Stand-in for the GUI library's preference store (Dravidor.Core.Tools): a section of preferences per class, kept for the
// session, and the service locator that hands them out.
using System;
using System.Collections.Generic;

namespace Dravidor.Core.Tools
{
    public partial class PreferenceReader<T> where T : class, new()
    {
        T _Value;

        public T GetValue() => _Value ?? (_Value = new T());
    }

    /// <summary>The preferences of one section (the class's SettingsSection).</summary>
    public partial class ReviewPreferenceSource<T> : PreferenceReader<T> where T : class, new()
    {
    }

    public partial class ServiceLocator
    {
        readonly Dictionary<Type, object> _Preferences = new Dictionary<Type, object>();

        public ReviewPreferenceSource<T> GetPreferences<T>() where T : class, new()
        {
            if (!_Preferences.TryGetValue(typeof(T), out var source))
                _Preferences[typeof(T)] = source = new ReviewPreferenceSource<T>();
            return (ReviewPreferenceSource<T>)source;
        }
    }

    public static partial class PathUtil
    {
        public static bool IsSameFile(string a, string b) => a != null && b != null && string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }
}
