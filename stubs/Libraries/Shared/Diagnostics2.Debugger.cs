// Stands in for the core library's diagnostics channels (Diagnostics2) that the debugger integration logs to.
using System;
using System.Diagnostics;

public static partial class Diagnostics2
{
	public static readonly DiagnosticsChannel Default2 = new DiagnosticsChannel("Default");
	public static readonly DiagnosticsChannel Verbose = new DiagnosticsChannel("Verbose");
}

/// <summary>A named log channel; messages go to the trace listeners.</summary>
public partial class DiagnosticsChannel
{
	public string Name { get; }

	public DiagnosticsChannel(string name)
	{
		Name = name;
	}

	public void Log(string text) => Trace.WriteLine(text, Name);

	public void LogException(Exception exception, string text) => Trace.WriteLine(text + ": " + exception, Name);
}
