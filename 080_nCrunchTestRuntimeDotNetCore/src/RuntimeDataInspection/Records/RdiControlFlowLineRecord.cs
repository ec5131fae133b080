/*
 * Encodes a control-flow line record as a bit-packed log entry. The record holds a thread ID, a
 * component mapping ID, a coverage marker index, a scope ID and an execution time. Write emits the
 * record type and then the fields in a fixed order, and Read consumes them in that same order.
 * GetRecordSize predicts the byte size from the same widths, so any encoding change must be
 * mirrored in all three methods.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	[DebuggerStepThrough]
	public struct RdiControlFlowLineRecord
	{
		public readonly int InterprocessThreadId;
		public readonly int ComponentMappingId;
		public readonly int CoverageMarkerIndex;
		public readonly uint ScopeTransientId;
		public readonly uint ExecutionTime;

		public RdiControlFlowLineRecord(int interprocessThreadId, int componentMappingId, int coverageMarkerIndex, uint scopeTransientId, uint executionTime)
		{
			InterprocessThreadId = interprocessThreadId;
			ComponentMappingId = componentMappingId;
			CoverageMarkerIndex = coverageMarkerIndex;
			ExecutionTime = executionTime;
			ScopeTransientId = scopeTransientId;
		}

		/// <summary>
		/// Starts at the thread ID because the caller must already have consumed the record type
		/// bits that Write emits first.
		/// </summary>
		public static RdiControlFlowLineRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			return new RdiControlFlowLineRecord(
				RdiRecordHelper.ReadInterprocessThreadId(unpacker),
				(int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount),
				(int)unpacker.UnpackIntBits(fieldLimits.CoverageMarkerIndexBitCount),
				unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount),
				readExecutionTime(unpacker));
		}

		/// <summary>
		/// Sums exactly the bits Write emits and rounds up to whole bytes. For example, a thread ID
		/// of 20 (10 bits) plus an execution time of 300 (19 bits) adds 29 bits to the fixed widths
		/// taken from fieldLimits.
		/// </summary>
		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			return RdiRecordHelper.BitsToBytes((uint)(fieldLimits.RecordTypeBitCount +
				RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) +
				fieldLimits.ComponentMappingIdBitCount +
				fieldLimits.CoverageMarkerIndexBitCount +
				fieldLimits.ScopeTransientIdBitCount +
				getExecutionTimeBitSize(ExecutionTime)));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			bitPacker.PackBits((byte)RdiDataLogRecordType.ControlFlowLine, fieldLimits.RecordTypeBitCount);

			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits((uint)CoverageMarkerIndex, fieldLimits.CoverageMarkerIndexBitCount);
			bitPacker.PackIntBits(ScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
			WriteTickCount(ref bitPacker, ExecutionTime);
		}

		/// <summary>
		/// Must match WriteTickCount: 1 bit for zero, 2 flag bits plus 8 up to 255, 3 plus 16 up to
		/// 65535, otherwise 3 plus 32.
		/// </summary>
		static int getExecutionTimeBitSize(uint tickCount)
		{
			if (tickCount == 0)
				return 1;
			if (tickCount <= byte.MaxValue)
				return 10;
			if (tickCount <= ushort.MaxValue)
				return 19;
			return 35;
		}

		/// <summary>
		/// Writes a prefix of 0 bits ended by a 1 that selects the value width, and three 0 bits
		/// mean a full 32-bit value follows. For example, a tick count of 300 writes 0,0,1 and then
		/// 16 bits.
		/// </summary>
		static void WriteTickCount(ref UnsafeBitPacker bitPacker, uint tickCount)
		{
			if (tickCount == 0)
				bitPacker.PackBit(true);
			else if (tickCount <= byte.MaxValue)
			{
				bitPacker.PackBit(false);
				bitPacker.PackBit(true);
				bitPacker.PackBits((byte)tickCount, 8);
			}
			else if (tickCount <= ushort.MaxValue)
			{
				bitPacker.PackBit(false);
				bitPacker.PackBit(false);
				bitPacker.PackBit(true);
				bitPacker.PackIntBits(tickCount, 16);
			}
			else
			{
				bitPacker.PackBit(false);
				bitPacker.PackBit(false);
				bitPacker.PackBit(false);
				bitPacker.PackInt((int)tickCount);
			}
		}

		/// <summary>
		/// Each set flag bit ends the prefix written by WriteTickCount and fixes the width of the
		/// value read next.
		/// </summary>
		static uint readExecutionTime(UnsafeBitUnpacker unpacker)
		{
			if (unpacker.UnpackBit())
				return 0;

			if (unpacker.UnpackBit())
				return unpacker.UnpackBits(8);

			if (unpacker.UnpackBit())
				return unpacker.UnpackIntBits(16);

			return unpacker.UnpackIntBits(32);
		}
	}
}
