/*
 * Exposes two process collections to the debugger as IEnumDebugProcesses2 enumerators. Each host
 * stores its collection and, on every EnumProcesses call, builds a new enumerator initialized over
 * it and returns S_OK. The nested enumerator classes implement the interface explicitly and
 * forward each method to the generic EnumeratorCOM base, so the two hosts differ only in the
 * collection type they enumerate.
 */
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

class LocalProcessEnumHost : ProcessHostBase
{
	private readonly DebugProcessCollection m_Processes;

	public LocalProcessEnumHost(DebugProcessCollection processes) => m_Processes = processes;

	public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
	{
		// A new enumerator is built on each call over the same stored collection.
		ppEnum = new LocalProcessEnumerator().Initialize(m_Processes);
		return VSConstants.S_OK;
	}

	private class LocalProcessEnumerator : ComHelperBase.EnumeratorCOM<IDebugProcess2, DebugProcessCollection, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		/// <summary>
		/// Explicit interface methods pass the base class's HRESULT back unchanged.
		/// </summary>
		int IEnumDebugProcesses2.Next(uint count, IDebugProcess2[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumDebugProcesses2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumDebugProcesses2.Reset()
		{
			return Reset();
		}

		/// <summary>
		/// Cloning is left entirely to the EnumeratorCOM base.
		/// </summary>
		int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 clone)
		{
			return Clone(out clone);
		}

		int IEnumDebugProcesses2.GetCount(out uint count)
		{
			return GetCount(out count);
		}
	}
}

class AttachProcessEnumHost : ProcessHostBase
{
	private readonly AttachedProcessCollection m_Processes;

	public AttachProcessEnumHost(AttachedProcessCollection processes) => m_Processes = processes;

	public override int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
	{
		// This works the same way as the local host, but it enumerates the attached-process
		// collection.
		ppEnum = new AttachProcessEnumerator().Initialize(m_Processes);
		return VSConstants.S_OK;
	}

	private class AttachProcessEnumerator : ComHelperBase.EnumeratorCOM<IDebugProcess2, AttachedProcessCollection, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		int IEnumDebugProcesses2.Next(uint count, IDebugProcess2[] items, ref uint fetched)
		{
			return Next(count, items, ref fetched);
		}

		int IEnumDebugProcesses2.Skip(uint count)
		{
			return Skip(count);
		}

		int IEnumDebugProcesses2.Reset()
		{
			return Reset();
		}

		int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 clone)
		{
			return Clone(out clone);
		}

		int IEnumDebugProcesses2.GetCount(out uint count)
		{
			return GetCount(out count);
		}
	}
}
