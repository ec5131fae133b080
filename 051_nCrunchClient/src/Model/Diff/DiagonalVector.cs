/*
 * Int array indexed by signed diagonal numbers from -max to +max, used as the diagonal vector of a
 * diff between two sequences.
 */
using System;

namespace nCrunch.Client.Model.Diff
{
	internal sealed class DiagonalVector
	{
		public DiagonalVector(int listASize, int listBSize)
		{
			int delta = listASize - listBSize;
			// Sizes 5 and 3 give delta 2 and max 10, so indices -10..10 fit in 21 slots.
			max = (listASize + listBSize + Math.Abs(delta));
			data = new int[2 * max + 1];
		}

		public int this[int userIndex]
		{
			get { return data[GetActualIndex(userIndex)]; }
			set { data[GetActualIndex(userIndex)] = value; }
		}

		private int GetActualIndex(int userIndex)
		{
			return userIndex + max;
		}

		private int[] data;
		private int max;
	}
}
