// Stands in for the core library's disposable helpers (Dravidor.Core.Tools.DisposableAction).
using System;

namespace Dravidor.Core.Tools
{
	/// <summary>Runs an action once, when disposed.</summary>
	public partial class DisposableAction : IDisposable
	{
		Action m_Action;

		public DisposableAction(Action action)
		{
			m_Action = action;
		}

		public void Dispose()
		{
			var action = m_Action;
			m_Action = null;
			action?.Invoke();
		}

		/// <summary>Disposes the object that the variable holds, if any, and clears the variable.</summary>
		public static void DisposeAndClear<T>(ref T obj) where T : class, IDisposable
		{
			var held = obj;
			obj = null;
			held?.Dispose();
		}
	}
}
