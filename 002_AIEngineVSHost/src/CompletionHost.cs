using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The package's C/C++ language service: the framework's LanguageService that creates the source,
/// colourizer, view filters and completion parts of each C/C++ buffer.
/// </summary>
public partial class CompletionHost : Microsoft.VisualStudio.Package.LanguageService
{
	public const string LanguageName = "C/C++ (VisualGDB)";

	private LanguagePreferences preferences;

	public override string Name => LanguageName;

	public override LanguagePreferences GetLanguagePreferences()
	{
		if (preferences == null)
		{
			preferences = new LanguagePreferences(Site, typeof(CompletionHost).GUID, Name);
			preferences.Init();
		}
		return preferences;
	}

	public override IScanner GetScanner(IVsTextLines buffer) => null;

	public override AuthoringScope ParseSource(ParseRequest req) => null;

	public override string GetFormatFilterList() => "C/C++ files (*.c;*.cpp;*.h)|*.c;*.cpp;*.h";
}
