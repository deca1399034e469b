// Stand-in for the debugger back end's global settings (VisualGDB.VisualGDBSettings): the settings of file imports.
namespace VisualGDB
{
    public partial class VisualGDBSettings
    {
        public partial class CommonSettings
        {
            public partial class GUISettings
            {
                /// <summary>Above this many added files a project file is rewritten instead of edited item by item.</summary>
                public int FastFileImportThreshold = 100;
            }

            public partial class FileSettings
            {
                public string SourceExtensionsToImport = "c;cpp;cc;cxx;s;S";
                public string HeaderExtensionsToImport = "h;hpp;hh;hxx";
            }
        }
    }
}
