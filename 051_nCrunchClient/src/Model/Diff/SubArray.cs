/*
 * Window over a shared list that is read with 1-based indices, where index 1 is the element at
 * Offset. A nested window takes a 1-based start relative to its parent and keeps reading the
 * parent's underlying list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Client.Model.Diff
{
	internal sealed class SubArray<T> where T : IComparable<T>
	{
		public SubArray(IList<T> data)
		{
			this.data = data;
			offset = 0;
			length = this.data.Count;
		}

		public SubArray(SubArray<T> data, int offset, int length)
		{
			this.data = data.data;
			// Start 3 inside a parent at offset 0 gives offset 2, so this[1] reads data[2].
			this.offset = data.offset + offset - 1;
			this.length = length;
		}

		public int Length
		{
			get { return length; }
		}

		public int Offset
		{
			get { return offset; }
		}

		public T this[int index]
		{
			get { return data[offset + index - 1]; }
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(3 * length);
			// Reads data[offset + i] from i = 0, which starts at the same element as this[1].
			for (int i = 0; i < length; i++)
				sb.AppendFormat("{0} ", data[offset + i]);

			return sb.ToString();
		}

		private IList<T> data;
		private int length;
		private int offset;
	}
}
