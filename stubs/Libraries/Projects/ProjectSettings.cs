// Stand-in for the debugger back end's project settings (VisualGDB), which no registry serves: a .vgdbsettings file is the XML of VisualGDBProjectSettings2.
using System;
using System.IO;
using System.Xml.Serialization;

namespace VisualGDB
{
    /// <summary>Where the settings of one configuration of a project are stored.</summary>
    public partial struct ProjectSettingsFileInfo
    {
        public string SettingsFile;

        public ProjectSettingsFileInfo(string settingsFile)
        {
            SettingsFile = settingsFile;
        }
    }

    public partial class VisualGDBProjectSettings2
    {
        /// <summary>The built program, relative to the folder of the settings file or absolute.</summary>
        public string MainBinary;

        [XmlIgnore]
        public string SavedFileName;
    }
}
