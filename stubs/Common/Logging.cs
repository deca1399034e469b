// Stand-in for the GUI library's logging and progress interfaces (Dravidor.GUI.Portable.Legacy), which no registry serves.
using System;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Legacy
{
    public enum MessageSource
    {
        Default,
    }

    public delegate T GuiFunc<T>();

    public interface IGuiThreadInvoker
    {
        T InvokeGUIAction<T>(GuiFunc<T> action);
        void QueueGUIAction(Action action);
    }

    public interface IItemizedProgressReporter
    {
        int CurrentStage { get; set; }
        event System.Threading.ThreadStart Aborted;
        bool IsAborted { get; }
        bool ThrowIfCanceled { get; set; }
        void AppendLogLine(string msg);
        void FlagTaskAsSkipped(int stage);
        void ReportTaskCompletion(bool succeeded);
        void ReportTaskProgress(string comment = null);
        void ReportTaskProgress(long current, long total, string comment = null);
        void SkipCurrentTask();
    }

    /// <summary>Where the test back end sends its warnings and messages while it loads a container.</summary>
    public interface ITestMessageSink
    {
        void WriteWarning(string msg);
        void WriteMessage(MessageSource source, string msg, bool wasAggregated);
        IItemizedProgressReporter CreateProgressReporter(params string[] stages);
    }

    /// <summary>A logger bound to the dispatcher of the thread that created it.</summary>
    public abstract class LoggerBase : IDisposable
    {
        public Dispatcher Invoker { get; } = Dispatcher.CurrentDispatcher;

        public abstract void WriteWarning(string msg);

        public abstract void WriteMessage(MessageSource source, string msg, bool wasAggregated);

        public virtual void Dispose()
        {
        }
    }
}
