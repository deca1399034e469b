/*
 * Holds the Editor/Review setting for confirming all changes on save.
 */
namespace AIEngineVSHost
{
    [SettingsSection("Editor/Review")]
    public class ChangeReviewPreferences
    {
        public Dravidor.Core.Settings.YesNoAsk ConfirmAllOnSave;
    }
}
