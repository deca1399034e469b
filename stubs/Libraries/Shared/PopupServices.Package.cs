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
    public static PackageImplementation VisualGDBPackageImpl { get; set; }

    /// <summary>What the library asks of the loaded package.</summary>
    public abstract partial class PackageImplementation
    {
        public abstract IDevelopmentEnvironment DTE_TryGetOrAttachIfNeeded();
    }

    public partial interface IDevelopmentEnvironment
    {
        void OpenFileAndGoToLine(string file, int line, int column, VisualGDB.SourceOpenMode mode);
    }
}
