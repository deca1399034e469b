// Stand-in for the debugger back end's project settings (VisualGDB), which no registry serves: a .vgdbsettings file is the XML of VisualGDBProjectSettings2.
namespace VisualGDB
{
    public partial class VisualGDBProjectSettings2
    {
        /// <summary>The built program, relative to the folder of the settings file or absolute.</summary>
        public string MainBinary;
    }
}
