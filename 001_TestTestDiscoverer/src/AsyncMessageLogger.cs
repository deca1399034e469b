/*
 * Collects log text from test container code and forwards it to the test platform's
 * IMessageLogger. Warnings and ordinary messages go into a locked queue, and each write posts
 * DispatchQueuedMessages through the inherited Invoker, which empties the queue into the platform
 * logger. Dispose empties the queue once more on the caller's thread before base cleanup.
 * CreateProgressReporter returns a reporter that sends log lines to the same logger and otherwise
 * only counts stages.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Dravidor.GUI.Portable.Legacy;

internal class AsyncMessageLogger : LoggerBase, ITestMessageSink
{
  private IMessageLogger m_Logger;

  /// <summary>
  /// Writers and the dispatcher share this queue, and every access to it is made while locked on
  /// the queue itself.
  /// </summary>
  private Queue<PendingMessage> m_Messages = new Queue<PendingMessage>();

  public AsyncMessageLogger(IMessageLogger logger)
  {
    this.m_Logger = logger;
  }

  public override void WriteWarning(string msg)
  {
    lock (this.m_Messages)
    {
      this.m_Messages.Enqueue(new PendingMessage { level = TestMessageLevel.Warning, text = msg });
    }
    try
    {
      // A failure to post is ignored, so the message stays queued until a later dispatch or
      // Dispose sends it.
      this.Invoker.BeginInvoke(new Action(this.DispatchQueuedMessages));
    }
    catch
    {
    }
  }

  private void DispatchQueuedMessages()
  {
    // The lock is taken once per message, so SendMessage runs unlocked and writers are not blocked
    // meanwhile. When several posted dispatches run, the first empties the queue and the rest exit
    // on their first check.
    while (true)
    {
      PendingMessage curMessage = null;
      lock (this.m_Messages)
      {
        if (this.m_Messages.Count > 0)
        {
          curMessage = this.m_Messages.Dequeue();
        }
      }
      if (curMessage == null)
        break;

      // A null text is sent as "???" instead.
      this.m_Logger.SendMessage(curMessage.level, curMessage.text ?? "???");
    }
  }

  public override void WriteMessage(MessageSource source, string msg, bool wasAggregated)
  {
    // Aggregated messages get a trailing newline before they are queued.
    if (wasAggregated)
      msg += "\n";

    lock (this.m_Messages)
    {
      this.m_Messages.Enqueue(new PendingMessage { level = TestMessageLevel.Informational, text = msg });
    }
    try
    {
      this.Invoker.BeginInvoke(new Action(this.DispatchQueuedMessages));
    }
    catch
    {
    }
  }

  public override void Dispose()
  {
    // This sends anything still queued, for example after a failed post, before the base class is
    // disposed.
    this.DispatchQueuedMessages();
    base.Dispose();
  }

  public IItemizedProgressReporter CreateProgressReporter(params string[] stages)
  {
    // The stage names are not used.
    return new ProgressReporter(this.Invoker, this.m_Logger);
  }

  private class ProgressReporter : IItemizedProgressReporter, IGuiThreadInvoker
  {
    private IMessageLogger m_Logger;

    private System.Windows.Threading.Dispatcher m_Invoker;

    public int CurrentStage { get; set; }

    public event System.Threading.ThreadStart Aborted;

    private bool m_ThrowIfCanceled;

    public bool IsAborted
    {
      get
      {
        return false;
      }
    }

    public bool ThrowIfCanceled
    {
      get
      {
        return this.m_ThrowIfCanceled;
      }
      set
      {
        this.m_ThrowIfCanceled = value;
      }
    }

    public ProgressReporter(System.Windows.Threading.Dispatcher invoker, IMessageLogger logger)
    {
      this.m_Logger = logger;
      this.m_Invoker = invoker;
    }

    public void AppendLogLine(string msg)
    {
      this.m_Invoker.BeginInvoke(new Action(() => this.m_Logger.SendMessage(TestMessageLevel.Informational, msg)));
    }

    public void FlagTaskAsSkipped(int stage)
    {
    }

    /// <summary>
    /// Both GUI helpers run the action at once on the calling thread.
    /// </summary>
    public T InvokeGUIAction<T>(GuiFunc<T> action)
    {
      return action();
    }

    public void QueueGUIAction(Action action)
    {
      action();
    }

    /// <summary>
    /// The success flag is ignored, and only the stage counter moves.
    /// </summary>
    public void ReportTaskCompletion(bool succeeded)
    {
      this.CurrentStage++;
    }

    public void ReportTaskProgress(string comment = null)
    {
    }

    public void ReportTaskProgress(long current, long total, string comment = null)
    {
    }

    public void SkipCurrentTask()
    {
      this.CurrentStage++;
    }
  }

  private class PendingMessage
  {
    public string text;

    public TestMessageLevel level;
  }
}
