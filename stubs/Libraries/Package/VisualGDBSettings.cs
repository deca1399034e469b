// Stand-in for the debugger back end's global settings (VisualGDB.VisualGDBSettings), kept as XML in the settings folder.
using System.IO;

namespace VisualGDB
{
    public partial class VisualGDBSettings
    {
        public AndroidSettings Android = new AndroidSettings();

        /// <summary>The file the settings were loaded from, where Save writes them back.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public string SavedFileName;

        public static VisualGDBSettings Load(string fileName)
        {
            VisualGDBSettings settings = File.Exists(fileName) ? BSPEngine.XmlTools.LoadObject<VisualGDBSettings>(fileName) : new VisualGDBSettings();
            settings.SavedFileName = fileName;
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedFileName));
            BSPEngine.XmlTools.SaveObject(this, SavedFileName);
        }

        /// <summary>Passes the settings on to the IDE's environment; with no IDE here there is nothing to pass.</summary>
        public void UpdateVSEnvironment()
        {
        }

        public partial class CommonSettings
        {
            public OtherSettings Other = new OtherSettings();
            public DebugSettings Debug = new DebugSettings();
            public BuildSettings Build = new BuildSettings();
            public FileSettings Files = new FileSettings();

            public partial class OtherSettings
            {
                /// <summary>Milliseconds without UI activity before a freeze is reported; 0 turns the watchdog off.</summary>
                public int DeadlockCheckTimeout;
                public bool IgnoreDeadlocksWithNoDravidorFrames = true;
            }

            public partial class DebugSettings
            {
                public int MinimalPauseBetweenResumeAndBreakIn = 100;
                public bool EnableLaunchPatcher = true;
            }

            public partial class BuildSettings
            {
                public bool EnableInlineBuilder;
            }

            public partial class OutputSettings
            {
                public bool EnableVerboseOutput;
            }

            public partial class FileSettings
            {
                public bool BackupMakefiles = true;
            }
        }

        public partial class AndroidSettings
        {
            public ToolSettings Tools = new ToolSettings();

            public partial class ToolSettings
            {
                public string AndroidStudioPath;
                public string SDKPath;
                public string NDKPath;
                public string ANTPath;
                public string JDKPath;
            }
        }
    }
}
