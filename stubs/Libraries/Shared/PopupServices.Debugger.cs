// Stands in for the GUI library's popup services (PopupServices): the host's version, the main thread and the GUI
// service whose window events the debugger integration follows.
using System;
using System.Threading;
using Dravidor.GUI.Portable.Services;

public static partial class PopupServices
{
	public static partial class HostInfo
	{
		/// <summary>The major version of the IDE that hosts the package.</summary>
		public static int MajorVersion = 17;

		public static int GetMajorVersion() => MajorVersion;
	}

	static readonly GUIService s_GuiService = new GUIService();

	public static IGuiService GetGuiService() => s_GuiService;

	/// <summary>The main thread's context, captured by the package when it starts; null runs the actions in place.</summary>
	public static SynchronizationContext MainThreadContext;

	/// <summary>Runs a function on the main thread and waits for its result.</summary>
	public static T Invoke<T>(Func<T> func)
	{
		var context = MainThreadContext;
		if (context == null || context == SynchronizationContext.Current)
			return func();
		T result = default(T);
		context.Send(_ => result = func(), null);
		return result;
	}

	/// <summary>Runs an action on the main thread without waiting for it.</summary>
	public static void RunOnMainThread(Action action)
	{
		var context = MainThreadContext;
		if (context == null || context == SynchronizationContext.Current)
			action();
		else
			context.Post(_ => action(), null);
	}
}

namespace Dravidor.GUI.Portable.Services
{
	public enum WindowOperation
	{
		OFF,
		ON,
	}

	public partial class TopLevelWindowChangedEventArgs : EventArgs
	{
		public object TopLevelWindow;
		public WindowOperation Operation;
	}

	public partial class LocateMainApplicationWindowEventArgs : EventArgs
	{
		public IntPtr Window;
	}

	/// <summary>The GUI library's service: its log lines and the top-level windows it shows.</summary>
	public partial interface IGuiService
	{
		event Action<string> OutputDebugLine;
		event Action<Exception, string> OutputExceptionLog;
		event EventHandler<TopLevelWindowChangedEventArgs> TopLevelWindowChanged;
	}

	public partial class GUIService : IGuiService
	{
		public event Action<string> OutputDebugLine;
		public event Action<Exception, string> OutputExceptionLog;
		public event EventHandler<TopLevelWindowChangedEventArgs> TopLevelWindowChanged;
		public event EventHandler<LocateMainApplicationWindowEventArgs> LocateMainApplicationWindow;

		public void LogWindowRelatedLine(string text) => OutputDebugLine?.Invoke(text);
	}
}
