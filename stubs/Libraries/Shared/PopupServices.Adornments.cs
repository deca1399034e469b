// Stand-in for the GUI library's popup and theming services (PopupServices) that the editor adornments call; themes nothing and asks nobody.
using System;
using System.Windows;
using Dravidor.Core.Settings;
using Dravidor.GUI.Portable.AdvancedEditor;

public static partial class PopupServices
{
    private static readonly ThemeManager _darkThemeManager = new ThemeManager();

    public static ThemeManager GetDarkThemeManager() => _darkThemeManager;

    /// <summary>The popup services (the same object under both names).</summary>
    public static DravidorDevGUI.ThemingSupport b4() => GetThemingSupport();

    public static DravidorDevGUI.ThemingSupport GetInstance() => GetThemingSupport();
}

/// <summary>Applies the IDE's theme to the WPF elements installed in it (plain stand-in: the elements keep their own look).</summary>
public partial class ThemeManager
{
    public void Install(FrameworkElement element)
    {
    }
}

namespace DravidorDevGUI
{
    public partial class ThemingSupport
    {
        private CommonColors _commonColors;

        /// <summary>Made on first use, since its brushes are WPF's.</summary>
        public CommonColors CommonColors => _commonColors ?? (_commonColors = new CommonColors());

        public MessageBoxes MessageBoxes { get; } = new MessageBoxes();
    }

    public partial class GuiInvoker
    {
        /// <summary>Runs a function on the GUI thread and returns its result.</summary>
        public T p<T>(Func<T> function) => System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(function);
    }

    /// <summary>Message boxes. The stand-in shows none: Ask, when set, answers in the user's place.</summary>
    public partial class MessageBoxes
    {
        public Func<string, YesNoAsk?> Ask;

        /// <summary>
        /// A preference set to Ask is put to the user, and the answer is stored in it: true then
        /// means the preference changed and should be saved. A preference already Yes or No stays.
        /// </summary>
        public bool ResolveYesNoAsk(ref YesNoAsk setting, string question)
        {
            if (setting != YesNoAsk.Ask)
                return false;
            YesNoAsk? answer = Ask?.Invoke(question);
            if (answer == null)
                return false;
            setting = answer.Value;
            return true;
        }
    }
}
