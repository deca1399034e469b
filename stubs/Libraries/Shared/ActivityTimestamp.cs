// Stand-in for the core library's activity timestamp (ActivityTimestamp): a point in time and the milliseconds since it.
using System.Diagnostics;

public partial class ActivityTimestamp
{
    readonly long _Ticks = Stopwatch.GetTimestamp();

    public long GetElapsedMilliseconds() => (Stopwatch.GetTimestamp() - _Ticks) * 1000 / Stopwatch.Frequency;
}
