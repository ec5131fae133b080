/*
 * A data range that inserts its own bytes at a source offset, ranking between removals and copies
 * at the same start and pushing later output forward by its length.
 */
using System;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilInsertDataRange : CilDataRange
	{
		private byte[] _dataToInsert;

		public CilInsertDataRange(uint sourceStartOffset, byte[] dataToInsert) : base(sourceStartOffset, (uint) dataToInsert.Length, 1)
		{
			_dataToInsert = dataToInsert;
		}

		/// <summary>
		/// Length may be smaller than the array; then only the first Length bytes are inserted or
		/// joined.
		/// </summary>
		public CilInsertDataRange(uint sourceStartOffset, byte[] dataToInsert, uint length)
			: base(sourceStartOffset, length, 1)
		{
			_dataToInsert = dataToInsert;
		}

		public override void Apply(byte[] buffer)
		{
			Array.Copy(_dataToInsert, 0, buffer, SourceStartOffset + MappingDelta, Length);
		}

		public override int GetDeltaAdjustment()
		{
			return (int) Length;
		}

		public override string ToString()
		{
			return "[Insert 0x" + SourceStartOffset.ToString("X") + " to 0x" + SourceEndOffset.ToString("X") + "]";
		}

		public override void JoinTo(CilDataRange otherRange)
		{
			// Appends this range's data after otherRange's data and stores the result in
			// otherRange, which must be an insert range; 3 bytes joined with 2 give 5, with the
			// other's bytes first.
			var copyRange = (CilInsertDataRange)otherRange;

			var newData = new byte[(int) (copyRange.Length + Length)];

			Array.Copy(copyRange._dataToInsert, newData, copyRange.Length);
			Array.Copy(_dataToInsert, 0, newData, (int) copyRange.Length, Length);
			
			copyRange._dataToInsert = newData;
			copyRange.Length = (uint) newData.Length;
		}
	}
}
