// Stand-in for the GUI library's base of WinForms tool-window content, which no registry serves.
using System.Windows.Forms;

public class HostControlBase : UserControl
{
}
