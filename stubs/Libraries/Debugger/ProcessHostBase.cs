// Stands in for the GDB debug engine's process hosts (VisualGDB): the base of the objects that hand the IDE's
// debugger the processes of a debug port, and the process collections they enumerate.
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
	public abstract partial class ProcessHostBase
	{
		/// <summary>As IDebugPort2.EnumProcesses: an enumerator over the host's processes.</summary>
		public abstract int EnumProcesses(out IEnumDebugProcesses2 ppEnum);
	}

	/// <summary>The processes running on a debug port.</summary>
	public partial class DebugProcessCollection : List<IDebugProcess2>
	{
	}

	/// <summary>The processes that the debugger is attached to.</summary>
	public partial class AttachedProcessCollection : List<IDebugProcess2>
	{
	}
}
