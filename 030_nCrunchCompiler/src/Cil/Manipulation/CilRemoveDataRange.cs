/*
 * A data range that drops bytes: it writes nothing, and later output moves back by its length.
 */
using System;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilRemoveDataRange : CilDataRange
	{
		public CilRemoveDataRange(uint sourceStartOffset, uint length) : base(sourceStartOffset, length, 0)
		{
		}

		public override void Apply(byte[] buffer)
		{
		}

		public override int GetDeltaAdjustment()
		{
			return 0 - (int) Length;
		}

		public override void JoinTo(CilDataRange otherRange)
		{
			var removeRange = (CilRemoveDataRange) otherRange;
			// Keeps otherRange's start and takes the longer length, so lengths 4 and 6 give 6.
			removeRange.Length = Math.Max(Length, removeRange.Length);
		}

		public override string ToString()
		{
			return "[Remove 0x" + SourceStartOffset.ToString("X") + " to 0x" + SourceEndOffset.ToString("X") + "]";
		}
	}
}
