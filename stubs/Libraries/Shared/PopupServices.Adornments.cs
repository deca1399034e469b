// Stand-in for the GUI library's popup and theming services (PopupServices) that the editor adornments call; themes nothing.
using System.Windows;

public static partial class PopupServices
{
    private static readonly ThemeManager _darkThemeManager = new ThemeManager();

    public static ThemeManager GetDarkThemeManager() => _darkThemeManager;
}

/// <summary>Applies the IDE's theme to the WPF elements installed in it (plain stand-in: the elements keep their own look).</summary>
public partial class ThemeManager
{
    public void Install(FrameworkElement element)
    {
    }
}
