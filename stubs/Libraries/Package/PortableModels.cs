// Plain stand-ins for the GUI libraries' portable tool-window models (GDB session, XSCT session, consoles, symbol results,
// terminals, AI windows): the package hosts them; their views are WPF controls in the real libraries.
namespace VisualGDB.GUI.Portable.Debugging
{
    public partial class GDBSessionToolControl
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }
}

namespace VisualGDB.GUI.Portable.ToolWindows
{
    public enum ConsoleActivationReason { SessionStarted }

    public partial class XSCTSessionToolControl
    {
        public partial class ControllerImpl : PortableToolWindow
        {
        }
    }

    public partial class CombinedOutputToolControl
    {
        public partial class ControllerImpl : PortableToolWindow
        {
        }
    }
}

namespace DravidorDevGUI.Search
{
    public partial class SymbolResultsToolWindow
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }
}

namespace DravidorDevGUI.Terminal
{
    public partial class SmartTerminalToolWindow
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }
}

namespace DravidorDevGUI.Terminal.LowLevel
{
    public partial class LowLevelTerminalToolControl
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }
}

namespace DravidorAICodingEngine.GUI.ToolWindows
{
    public partial class AdvancedLinearSessionWindow
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }

    public partial class ContextFineTuningWindow
    {
        public partial class ModelImpl : PortableToolWindow
        {
        }
    }

    public partial class AIDiagnosticsToolWindow
    {
        public partial class ViewModel : PortableToolWindow
        {
        }
    }
}
