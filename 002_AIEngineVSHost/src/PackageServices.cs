using System.Threading;
using VisualGDB;

/// <summary>
/// The package's services that the engine and the tool windows call back into, with the GUI thread's context that the
/// host captured when it started.
/// </summary>
public class PackageServices : PackageServiceBase
{
	public readonly SynchronizationContext GuiContext;

	public PackageServices(SynchronizationContext guiContext)
	{
		GuiContext = guiContext;
	}
}
