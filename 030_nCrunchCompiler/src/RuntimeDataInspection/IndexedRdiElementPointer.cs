using System;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// The first and last element positions of one coverage marker's chain in an element index; 0
	/// means the chain is empty. Sequential layout lets the arrays be written as raw bytes.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct IndexedRdiElementPointer
	{
		public Int32 FirstElementPosition;
		public Int32 LastElementPosition;

		/// <summary>
		/// Reads as the first element position, where a chain is walked from.
		/// </summary>
		public static implicit operator Int32(IndexedRdiElementPointer pointer)
		{
			return pointer.FirstElementPosition;
		}
	}
}
