// Stand-in for the core library's settings flags and timing helper (SettingsFlags, Dravidor.Core.Tools.TimeHelper), the
// code engine's Clang-compatible project host contract, and the debug engine's launch start mode.
using System;
using Microsoft.Win32;

/// <summary>The feature flags stored in the registry value FlagsV4, XOR-encoded with 0xEC951928.</summary>
public static partial class SettingsFlags
{
    [Flags]
    public enum SettingsFlag
    {
        Unknown = 0,
        AllowExperiencedMenus = 1,
        AllowAndroidMenus = 2,
        CustomShortcuts = 4,
    }

    /// <summary>Whether the stored flags hold <paramref name="flag"/>; without stored flags, <paramref name="defaultValue"/>.</summary>
    public static bool IsEnabled(SettingsFlag flag, bool defaultValue)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings"))
            {
                if (key?.GetValue("FlagsV4") is int stored)
                    return ((SettingsFlag)(stored ^ unchecked((int)0xec951928)) & flag) != 0;
            }
        }
        catch
        {
        }
        return defaultValue;
    }
}

namespace Dravidor.Core.Tools
{
    public static partial class TimeHelper
    {
        /// <summary>True when more than <paramref name="milliseconds"/> have passed since <paramref name="since"/>.</summary>
        public static bool a(DateTime since, double milliseconds) => (DateTime.Now - since).TotalMilliseconds > milliseconds;
    }
}

namespace CppProjectEngine.Interfaces
{
    /// <summary>A project hierarchy whose code sense the Clang engine serves.</summary>
    public partial interface IClangCodeSenseCompatibleProjectHost
    {
    }
}

namespace DravidorDevTools.Debugging
{
    public enum DebugSessionStartMode
    {
        Normal,
        Attach,
    }
}

namespace VisualGDB
{
    public partial class GDBSessionLaunchOptions
    {
        public DravidorDevTools.Debugging.DebugSessionStartMode SpecialStartMode;

        /// <summary>The project to debug, and the alternate debugger setup of it to use (null: the default one).</summary>
        public string ProjectFile;
        public string DebuggerSetupName;
    }
}
