/*
 * Every 100 ms on the UI thread, overwrites the main IDE window title. In design mode, once the
 * package is initialized, it also hides the session tool window if it is visible. For major
 * version 10 and above, the title is set through reflection on the window object, otherwise
 * through Win32 SetWindowText. All exceptions are swallowed, so the timer keeps running.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;

class TestHostTitleUpdater : IDisposable
{
	System.Windows.Forms.Timer m_Timer;
	private readonly VisualGDBPackageCommon m_Package;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern int SetWindowText(IntPtr hWnd, string text);

	public TestHostTitleUpdater(VisualGDBPackageCommon package)
	{
		m_Package = package;
		m_Timer = new System.Windows.Forms.Timer();
		m_Timer.Interval = 100;
		m_Timer.Tick += m_Timer_Tick;
		m_Timer.Enabled = true;
	}

	/// <summary>
	/// The null check makes repeated calls harmless.
	/// </summary>
	public void Dispose()
	{
		if (m_Timer != null)
		{
			m_Timer.Dispose();
			m_Timer = null;
		}
	}

	private void m_Timer_Tick(object sender, EventArgs e)
	{
		try
		{
			var dte = m_Package.DTE;
			if (dte == null)
				return;
			var window = dte.MainWindow;
			string ver = dte.Version;
			{
				// Keeps the major version only: "10.0" becomes "10". A version without a dot is
				// parsed whole.
				int index = ver.IndexOf('.');
				if (index != -1)
					ver = ver.Substring(0, index);
			}

			if (int.Parse(ver) >= 10)
			{
				// Reads a non-public field and property by name. If either member is missing, the
				// call throws and the catch below ignores it.
				var _impl = window.GetType().GetField("_impl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(window);
				var win = _impl.GetType().GetProperty("Window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(_impl, new object[] {});
				win.GetType().GetProperty("Title").SetValue(win, "Microsoft Visual Studio - Dravidor Test Host");
			}
			else
				SetWindowText(window.HWnd, "Microsoft Visual Studio - Dravidor Test Host");

			if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
			{
				var packageInitialized = VisualGDBPackageCommon.ProvideActiveInstance(true)?.Initialized ?? false;
				if (packageInitialized)
				{
					var sessionWindow = dte.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID.ToString() + "}");
					if (sessionWindow != null && sessionWindow.Visible)
						sessionWindow.Visible = false;
				}
			}
		}
		catch
		{

		}
	}
}
