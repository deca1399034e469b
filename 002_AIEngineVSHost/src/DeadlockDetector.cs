/*
 * Detects a hung UI thread. A WinForms timer, ticking on the thread that created the object,
 * refreshes LastActivityTime every 5 seconds, while a background STA thread polls at an interval
 * derived from the DeadlockCheckTimeout preference. When the elapsed time exceeds the timeout on
 * two polls in a row, the UI thread's stack is captured and shown in a report dialog, optionally
 * only if it has frames from this assembly's folder. It must be constructed on the UI thread,
 * since that thread becomes m_UIThread and runs the timer ticks.
 */
using Dravidor.Core.WinExtensions;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;

class DeadlockDetector : IDisposable, IDeadlockInfoProvider
{
	System.Windows.Forms.Timer m_Timer;
	readonly Thread m_UIThread;
	Thread m_Thread;

	public ActivityTimestamp LastActivityTime { get; private set; } = new ActivityTimestamp();
	ManualResetEvent m_Exit = new ManualResetEvent(false);

	public DeadlockDetector()
	{
		m_UIThread = Thread.CurrentThread;
		m_Timer = new System.Windows.Forms.Timer();
		m_Timer.Interval = 5000;
		m_Timer.Tick += m_Timer_Tick;
		m_Timer.Enabled = true;

		m_Thread = new Thread(this.ThreadMethod);
		m_Thread.ApartmentState = ApartmentState.STA;
		m_Thread.Start();
	}

	/// <summary>
	/// Suspends the thread to snapshot its stack. Any failure, including a failed resume, returns
	/// null.
	/// </summary>
	static System.Diagnostics.StackTrace TryGetStackTrace(Thread thread)
	{
		System.Diagnostics.StackTrace stackTrace = null;
		try
		{
			thread.Suspend();
			try { stackTrace = new StackTrace(thread, false); }
			catch { }
			finally
			{
				try { thread.Resume(); }
				catch { stackTrace = null; }
			}
		}
		catch { }

		return stackTrace;
	}

	/// <summary>
	/// Polls at a quarter of the timeout, clamped to 1..1000 ms. Examples: 10000 gives 1000, 2000
	/// gives 500, 2 gives 1. A timeout of zero or less gives 1000.
	/// </summary>
	static int GetCheckInterval()
	{
		int timeout = PopupServices.Preferences.Get().Common.Other.DeadlockCheckTimeout;
		if (timeout <= 0)
			return 1000;
		return Math.Max(1, Math.Min(1000, timeout / 4));
	}

	void ThreadMethod()
	{
		int overdueChecks = 0;
		while (!m_Exit.WaitOne(GetCheckInterval()))
		{
			if (PopupServices.Preferences.Get().Common.Other.DeadlockCheckTimeout == 0)
				continue;
			if (LastActivityTime.GetElapsedMilliseconds() > PopupServices.Preferences.Get().Common.Other.DeadlockCheckTimeout)
				overdueChecks++;
			else
				overdueChecks = 0;
			// Two consecutive overdue polls are needed, so a single late tick does not trigger a
			// report. Any on-time poll resets the count.
			if (overdueChecks < 2)
				continue;
			var stackTrace = GetUpdatedStackTrace();
			if (stackTrace == null)
				continue;
			if (PopupServices.Preferences.Get().Common.Other.IgnoreDeadlocksWithNoDravidorFrames && !IsInDravidorCode(stackTrace))
				continue;
			using (var controller = new DeadlockReportWindow.Controller(stackTrace, this))
			{
				PopupServices.ShowDialog(new DeadlockReportWindow() { DataContext = controller });
			}
		}
	}

	/// <summary>
	/// Returns true when the check itself fails, so the dialog is still shown.
	/// </summary>
	bool IsInDravidorCode(StackTrace stackTrace)
	{
		try
		{
			string dravidorRoot = Path.GetDirectoryName(typeof(DeadlockDetector).Assembly.Location);
			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				var m = stackTrace.GetFrame(i).GetMethod();
				if (m != null && m.DeclaringType.Assembly.Location.StartsWith(dravidorRoot, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
		catch
		{
			return true;
		}
	}

	/// <summary>
	/// Setting m_Exit ends the polling loop at its next wait.
	/// </summary>
	public void Dispose()
	{
		m_Exit.Set();
		m_Timer.Dispose();
	}

	/// <summary>
	/// Makes up to 10 attempts 100 ms apart, about one second in total. Returns null if all of them
	/// fail.
	/// </summary>
	public StackTrace GetUpdatedStackTrace()
	{
		StackTrace result = null;
		for (int i = 0; i < 10; i++)
		{
			result = TryGetStackTrace(m_UIThread);
			if (result != null)
				break;
			Thread.Sleep(100);
		}

		return result;
	}

	private void m_Timer_Tick(object sender, EventArgs e)
	{
		LastActivityTime = new ActivityTimestamp();
	}
}
