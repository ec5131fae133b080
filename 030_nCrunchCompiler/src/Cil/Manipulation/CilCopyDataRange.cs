/*
 * A data range that copies bytes unchanged from a source buffer to its shifted output position.
 * Among ranges starting at the same offset it ranks last, and it never moves later output.
 */
using System;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public class CilCopyDataRange : CilDataRange, IComparable
	{
		private byte[] _sourceBuffer;

		public CilCopyDataRange(uint sourceStartOffset, uint length, byte[] sourceBuffer) : base(sourceStartOffset, length, 2)
		{
			_sourceBuffer = sourceBuffer;
		}

		/// <summary>
		/// splitPointOffset must lie inside the range, otherwise the uint subtraction wraps. This
		/// range keeps [start, split), and the returned piece covers [split, end) with Sequence and
		/// MappingDelta at zero.
		/// </summary>
		public CilCopyDataRange Split(uint splitPointOffset)
		{
			var newRange = new CilCopyDataRange(splitPointOffset, SourceEndOffset - splitPointOffset, _sourceBuffer);
			Length = splitPointOffset - SourceStartOffset;
			return newRange;
		}

		public override void Apply(byte[] buffer)
		{
			// Reads at the original offset and writes at that offset plus MappingDelta.
			Array.Copy(_sourceBuffer, SourceStartOffset, buffer, SourceStartOffset + MappingDelta, Length);
		}

		public override int GetDeltaAdjustment()
		{
			return 0;
		}

		public override string ToString()
		{
			return "[Copy 0x" + SourceStartOffset.ToString("X") + " to 0x" + SourceEndOffset.ToString("X") + ", " + MappingDelta + "]";
		}

		public override void JoinTo(CilDataRange otherRange)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Lets non-generic sorts use the base ordering; an argument that is not a range fails the
		/// cast.
		/// </summary>
		public int CompareTo(object obj)
		{
			return base.CompareTo((CilDataRange) obj);
		}
	}
}
