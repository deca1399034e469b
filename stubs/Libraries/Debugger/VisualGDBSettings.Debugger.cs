// Stands in for the debugger back end's global settings (VisualGDB.VisualGDBSettings): the Output panes' switches.
namespace VisualGDB
{
	public partial class VisualGDBSettings
	{
		public CommonSettings Common = new CommonSettings();

		public partial class CommonSettings
		{
			public OutputSettings Output = new OutputSettings();

			public partial class OutputSettings
			{
				public bool EnableLauncherOutputPane = true;
				public bool EnableProgramOutputPane = true;
				public bool EnableCustomActionsOutputPane = true;
			}
		}
	}
}
