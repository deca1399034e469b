// Stands in for the GDB debug engine's COM helper base (VisualGDB): the base of its COM-visible objects and the
// enumerator base behind its IEnum* interfaces.
using System;
using System.Collections.Generic;

namespace VisualGDB
{
	public abstract partial class ComHelperBase
	{
		/// <summary>
		/// The IEnum* pattern over a collection: Next/Skip return S_FALSE when fewer items remain than asked for.
		/// The derived class is created by Clone through its parameterless constructor.
		/// </summary>
		public abstract partial class EnumeratorCOM<TItem, TCollection, TEnum> where TCollection : IReadOnlyList<TItem> where TEnum : class
		{
			const int S_OK = 0, S_FALSE = 1, E_POINTER = unchecked((int)0x80004003);
			TCollection m_Items;
			int m_Position;

			public TEnum Initialize(TCollection items, int position = 0)
			{
				m_Items = items;
				m_Position = position;
				return this as TEnum;
			}

			protected int Next(uint count, TItem[] items, ref uint fetched)
			{
				if (items == null)
					return E_POINTER;
				uint done = 0;
				while (done < count && m_Position < m_Items.Count)
					items[done++] = m_Items[m_Position++];
				fetched = done;
				return done == count ? S_OK : S_FALSE;
			}

			protected int Skip(uint count)
			{
				int remaining = m_Items.Count - m_Position;
				m_Position += (int)Math.Min(count, (uint)remaining);
				return count <= remaining ? S_OK : S_FALSE;
			}

			protected int Reset()
			{
				m_Position = 0;
				return S_OK;
			}

			protected int Clone(out TEnum clone)
			{
				clone = ((EnumeratorCOM<TItem, TCollection, TEnum>)Activator.CreateInstance(GetType(), true)).Initialize(m_Items, m_Position);
				return S_OK;
			}

			protected int GetCount(out uint count)
			{
				count = (uint)m_Items.Count;
				return S_OK;
			}
		}
	}
}
