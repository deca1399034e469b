/*
 * Hosts the preprocessor lens control and themes it from the active C++ language service, ignoring
 * any theming error.
 */
using System.Windows.Forms;
using CppProjectEngine.GUI.Legacy;

public class PreprocessorLensControl2 : UserControlHost<CppProjectEngine.GUI.Legacy.PreprocessorLensControl>
{
    public PreprocessorLensControl2()
    {
        try
        {
            Control.ApplyTheme(CppLanguageService.CppLanguageServiceObject.ActiveService?.InnerService);
        }
        catch
        {
        }
    }
}
