// Stand-in for the GUI library's theme resource keys (Dravidor.GUI.Portable.CommonThemeKeys), which no registry serves.
namespace Dravidor.GUI.Portable
{
    public static partial class CommonThemeKeys
    {
        public static partial class Control
        {
            public static readonly object TextBrushKey = "CommonThemeKeys.Control.TextBrush";
        }
    }
}
