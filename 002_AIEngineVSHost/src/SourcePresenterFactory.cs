using Dravidor.LanguageServices.Interfaces;
using DravidorDevTools.Editor.Coordinates;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Makes the presenter factory of a source: it tells the custom completion popup which view and position the
/// popup belongs to.
/// </summary>
internal static class PresenterFactories
{
	public static PresenterFactory ForSource(CodeWindowSource source) => new SourcePresenterFactory();

	private class SourcePresenterFactory : PresenterFactory
	{
		public PopupRequest GetTokenAt(IVsTextView view, SourceCoordinates coordinates) => new PopupRequest { View = view, Coordinates = coordinates };
	}
}
