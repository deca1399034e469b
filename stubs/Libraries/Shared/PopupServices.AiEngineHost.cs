// Stand-in for the GUI library's popup and settings services (PopupServices): the AI engine host's members.
using Microsoft.Win32;

public static partial class PopupServices
{
    /// <summary>The product's registration key. This stand-in holds no key: the seat is unlicensed and it always answers null.</summary>
    public static RegistryKey OpenRegistrationKey(bool readOnly) => null;

    static readonly Dravidor.Core.Tools.ServiceLocator _ServiceLocator = new Dravidor.Core.Tools.ServiceLocator();

    public static object GetServiceLocator() => _ServiceLocator;

    public static SettingsSourceHost SettingsSource { get; } = new SettingsSourceHost();
}

/// <summary>The back end's settings of this session.</summary>
public partial class SettingsSourceHost
{
    VisualGDB.VisualGDBSettings _Settings;

    public VisualGDB.VisualGDBSettings GetSettings() => _Settings ?? (_Settings = new VisualGDB.VisualGDBSettings());
}
