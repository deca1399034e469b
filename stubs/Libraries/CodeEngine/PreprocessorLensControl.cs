// Plain stand-in for the C/C++ code engine's Preprocessor Lens control (a WinForms control of another library).
using System.Windows.Forms;

namespace CppProjectEngine.GUI.Legacy
{
    public class PreprocessorLensControl : UserControl
    {
        public delegate void ActivateControlHandler();

        public static ActivateControlHandler ActivateControl;

        public CppEngineService Theme { get; private set; }

        public PreprocessorLensControl()
        {
            Text = "Preprocessor Lens";
        }

        public void ApplyTheme(CppEngineService service)
        {
            Theme = service;
        }
    }
}
