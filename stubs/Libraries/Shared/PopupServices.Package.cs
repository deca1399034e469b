// Stand-in for the GUI library's popup and settings services (PopupServices): the package start's members.
using System;
using System.IO;
using VisualGDB;

public static partial class PopupServices
{
    /// <summary>The global settings, loaded once from the settings folder.</summary>
    public static readonly SettingsStore Preferences = new SettingsStore();

    public static string GetDefaultLocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The folder of one component's data (settings, AI engine profiles, ...).</summary>
    public static string f4(string component) => Path.Combine(GetDefaultLocalAppData(), "VisualGDB", component);

    /// <summary>Shows a modal dialog. There is no IDE to show it in: the stand-in writes what it would show to the error stream.</summary>
    public static bool? ShowDialog(object window)
    {
        Console.Error.WriteLine("Dialog: " + window);
        return null;
    }

    public partial class SettingsStore
    {
        VisualGDBSettings _Settings;

        public VisualGDBSettings Get() => _Settings ?? (_Settings = VisualGDBSettings.Load(Path.Combine(f4("Settings"), "VisualGDBSettings.xml")));
    }
}

public static partial class PopupServices
{
    static readonly DravidorDevGUI.ThemingSupport themingSupport = new DravidorDevGUI.ThemingSupport();

    public static DravidorDevGUI.ThemingSupport GetThemingSupport() => themingSupport;

    /// <summary>The loaded package; the package sets it when the IDE loads it.</summary>
    public static IPackageImplementation VisualGDBPackageImpl { get; set; }

    /// <summary>What the library asks of the loaded package.</summary>
    public partial interface IPackageImplementation
    {
        IDevelopmentEnvironment DTE_TryGetOrAttachIfNeeded();
    }

    public partial interface IDevelopmentEnvironment
    {
        void OpenFileAndGoToLine(string file, int line, int column, VisualGDB.SourceOpenMode mode);
    }
}

public static partial class PopupServices
{
    const string SettingsKeyPath = "SOFTWARE\\Dravidor\\VisualGDB\\Settings";

    /// <summary>The folder where an activation key would be stored.</summary>
    public static string f2() => f4("Activation");

    /// <summary>The settings key of the current user (read-only or writable).</summary>
    public static Microsoft.Win32.RegistryKey r2(bool writable) => writable ? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SettingsKeyPath) : Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsKeyPath);

    /// <summary>A key under the settings key (the settings key itself for null).</summary>
    public static Microsoft.Win32.RegistryKey g4(string subKey, bool writable) => subKey == null ? r2(writable) : r2(writable)?.CreateSubKey(subKey);

    public static readonly EngineServices e = new EngineServices();

    public static string GetAssemblyLocation() => typeof(PopupServices).Assembly.Location;

    public static Microsoft.Win32.RegistryKey Open64BitLocalMachine() => Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

    /// <summary>Writes a line to the product's output pane; with no IDE, to the error stream.</summary>
    public static void LogMessage(string message) => Console.Error.WriteLine(message);

    public static string GetTempFileName() => Path.GetTempFileName();

    /// <summary>The types that serialized launch options may contain besides their own.</summary>
    public static Type[] GetKnownTypes() => Type.EmptyTypes;

    public partial class GuiServices
    {
        /// <summary>True when no one is there to answer prompts (an unattended run); the IDE here always has its user.</summary>
        public bool h_2() => false;

        /// <summary>True in an automated test of the product itself.</summary>
        public bool g_2() => false;

        public VisualGDBSettings q1() => Preferences.Get();
    }

    /// <summary>The GUI services that the AI engine is given.</summary>
    public partial class EngineServices : hg5
    {
        public hg5 l() => this;
    }
}
