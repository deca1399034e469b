// Stand-in for the core library's diagnostics channels (Diagnostics2): the channels and the timed scope the package start uses.
using System;
using System.Diagnostics;

public static partial class Diagnostics2
{
    public static readonly DiagnosticsChannel Default = new DiagnosticsChannel("Default");
    public static readonly DiagnosticsChannel Debugging = new DiagnosticsChannel("Debugging");
}

public partial class DiagnosticsChannel
{
    /// <summary>Logs how long the scope took, when it took more than minimumMs (-1: always).</summary>
    public IDisposable d(string operation, int minimumMs) => new TimedScope(this, operation, minimumMs);

    sealed class TimedScope : IDisposable
    {
        readonly DiagnosticsChannel channel;
        readonly string operation;
        readonly int minimumMs;
        readonly Stopwatch clock = Stopwatch.StartNew();

        public TimedScope(DiagnosticsChannel channel, string operation, int minimumMs)
        {
            this.channel = channel;
            this.operation = operation;
            this.minimumMs = minimumMs;
        }

        public void Dispose()
        {
            if (clock.ElapsedMilliseconds >= minimumMs)
                channel.Log(operation + ": " + clock.ElapsedMilliseconds + " ms");
        }
    }
}
