/*
 * Abstract base for one edit on a byte buffer: a removal, insertion or copy starting at a source
 * offset. Subclasses write their bytes with Apply at SourceStartOffset + MappingDelta. Through
 * GetDeltaAdjustment they report how far they shift the output that follows, and JoinTo folds this
 * range into another of the same kind.
 */
using System;

namespace nCrunch.Compiler.Cil.Manipulation
{
	public abstract class CilDataRange : IComparable<CilDataRange>
	{
		public uint SourceStartOffset;
		public uint Length;
		/// <summary>
		/// Shift added to SourceStartOffset when Apply writes to the output.
		/// </summary>
		public int MappingDelta;
		public int Sequence;
		public int Priority;

		public uint SourceEndOffset
		{
			get { return SourceStartOffset + Length; }
		}

		public abstract int GetDeltaAdjustment();
		public abstract void Apply(byte[] buffer);
		public abstract void JoinTo(CilDataRange otherRange);

		public CilDataRange(uint sourceStartOffset, uint length, int priority)
		{
			SourceStartOffset = sourceStartOffset;
			Length = length;
			Priority = priority;
		}

		/// <summary>
		/// Orders by start offset, then priority (remove 0, insert 1, copy 2), then Sequence, then
		/// end offset; a null other sorts after this range.
		/// </summary>
		public int CompareTo(CilDataRange other)
		{
			if (other == null)
				return -1;

			if (SourceStartOffset == other.SourceStartOffset)
			{
				if (Priority == other.Priority)
				{
					if (Sequence == other.Sequence)
						return (int) (SourceEndOffset - other.SourceEndOffset);
					return Sequence - other.Sequence;
				}
				return Priority - other.Priority;
			}

			return (int) (SourceStartOffset - other.SourceStartOffset);
		}

		public bool OverlapsWith(CilRemoveDataRange otherRange)
		{
			// True when this range's start lies in the other's [start, end) or its end lies
			// strictly inside it; for example, [4,8) against [6,10) matches by its end.
			return (SourceStartOffset >= otherRange.SourceStartOffset && SourceStartOffset < otherRange.SourceEndOffset) ||
				   (SourceEndOffset > otherRange.SourceStartOffset && SourceEndOffset < otherRange.SourceEndOffset);
		}
	}
}
