// Stand-in for the core library's settings registries (Dravidor.Tools.SettingsRegistry, Dravidor.Core.WinExtensions.LocalSettingsRegistry).
namespace Dravidor.Tools
{
    /// <summary>The global settings: providing the missing entries loads them, with defaults where the file has none.</summary>
    public partial class SettingsRegistry
    {
        public static readonly SettingsRegistry Current = new SettingsRegistry();

        public void ProvideMissingEntries() => PopupServices.Preferences.Get();
    }
}

namespace Dravidor.Core.WinExtensions
{
    /// <summary>The settings kept per machine; they live in the same store here.</summary>
    public partial class LocalSettingsRegistry
    {
        public static readonly LocalSettingsRegistry Current = new LocalSettingsRegistry();

        public void ProvideMissingEntries(string section) => PopupServices.Preferences.Get();
    }
}
