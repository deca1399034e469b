// Plain stand-in for the profiler library (DravidorProfiler) where the profiler report pane uses it: the report viewer base,
// the report file and the viewer's navigation event (WPF views in the real library).
using System;
using DravidorProfiler.GUI;
using DravidorProfiler.Logic;

namespace DravidorProfiler.Logic
{
    public partial class ProfilerReportFile : IDisposable
    {
        public ProfilerReportFile(string fileName)
        {
        }

        public void Dispose()
        {
        }
    }

    public partial class AddressInfo
    {
        public string SourceFile;
        public int LineNumber;
    }
}

namespace DravidorProfiler.GUI
{
    public partial class FunctionTreeViewer
    {
    }

    public delegate void GoToLocationHandler(FunctionTreeViewer sender, AddressInfo location);

    /// <summary>The report that a viewer shows, and where a double-click in it asks to go.</summary>
    public partial class ProfilerReportService : IDisposable
    {
        public ProfilerReportFile ReportFile { get; private set; }

        public event GoToLocationHandler GoToLocation;

        public void SetReportFile(ProfilerReportFile file) => ReportFile = file;

        public void Dispose()
        {
        }
    }

    public partial class ProfilerReportToolWindow
    {
    }
}

namespace DravidorProfiler
{
    /// <summary>The document pane of a report file, showing it in a view of type TView.</summary>
    public abstract partial class ProfilerReportViewerBase<TView>
    {
        protected readonly ProfilerReportService ProfilerReportService = new ProfilerReportService();

        protected ProfilerReportViewerBase(IServiceProvider serviceProvider, Type toolWindowType, string extension)
        {
        }

        protected abstract void OnClose();

        protected abstract void LoadReportFile(string path);
    }
}

namespace VisualGDB.WPF.Profiler
{
    public partial class ProfilingReportViewerControl
    {
    }
}
