/*
 * Defines the bit-packed records that scope frames leave in the data log and the index chain log:
 * scope entry and exit, the caller of an outer scope, data limit markers, async pause and resume,
 * and entered and exited frame links. Each type pairs Read with Write in the same field order,
 * with a size method that counts the same fields so space can be set aside before packing. Data
 * log records pack their record type in Write, but their Read starts after it, so the caller reads
 * the type first. Index chain records carry no type at all. Ids are packed at widths taken from
 * RdiFieldLimits, frame indexes and pause times as compressed uints, and file pointers at their
 * full fixed width.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	/// <summary>
	/// Entry into or exit from a scope frame. After the record type: thread id, component, scope
	/// and frame index; an outer scope exit adds where its frame started, and an outer scope entry
	/// is followed by an RdiScopeCallerIdRecord.
	/// </summary>
	[DebuggerStepThrough]
	public struct RdiScopeLogDataRecord
	{
		/// <summary>
		/// The thread id's bit size is worked out from the value itself by RdiRecordHelper, so
		/// every size method passes the actual id rather than using a fixed width.
		/// </summary>
		public readonly int InterprocessThreadId;
		public readonly int ComponentMappingId;
		public readonly uint ScopeTransientId;
		public readonly uint ScopeFrameIndex;
		/// <summary>
		/// Only meaningful for an OuterScopeExit. Other record types leave it at default, whose
		/// container number 0 makes IsNull true.
		/// </summary>
		public readonly RdiFilePointer ExitingScopeFrameStartPosition;

		public RdiScopeLogDataRecord(int interprocessThreadId, int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, RdiFilePointer exitingScopeFrameStartPosition)
		{
			InterprocessThreadId = interprocessThreadId;
			ComponentMappingId = componentMappingId;
			ScopeTransientId = scopeTransientId;
			ScopeFrameIndex = scopeFrameIndex;
			ExitingScopeFrameStartPosition = exitingScopeFrameStartPosition;
		}

		/// <summary>
		/// recordType is passed in because the caller has already consumed the type bits. It
		/// decides whether the trailing start pointer is present, so passing the wrong type leaves
		/// the unpacker misaligned for every field read after this one.
		/// </summary>
		public static RdiScopeLogDataRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits, RdiDataLogRecordType recordType)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			var componentMappingId = (int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
			var scopeTransientId = unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount);
			var scopeFrameIndex = unpacker.UnpackCompressedUInt();
			var exitingScopeFrameStartPosition = recordType == RdiDataLogRecordType.OuterScopeExit ? RdiFilePointer.Read(unpacker, fieldLimits) : default(RdiFilePointer);

			return new RdiScopeLogDataRecord(interprocessThreadId, componentMappingId, scopeTransientId, scopeFrameIndex, exitingScopeFrameStartPosition);
		}

		public uint GetRecordSize(RdiFieldLimits fieldLimits, RdiDataLogRecordType recordType)
		{
			return RdiRecordHelper.BitsToBytes((uint)GetBitSize(fieldLimits, recordType));
		}

		/// <summary>
		/// Gives the size in bits as well as bytes. For example, a ScopeFrameIndex of 300 is at
		/// least 256 and below 65536, so it packs as 2 + 2*8 = 18 bits. An OuterScopeExit adds one
		/// pointer at container-number width plus index width.
		/// </summary>
		public int GetBitSize(RdiFieldLimits fieldLimits, RdiDataLogRecordType recordType)
		{
			return fieldLimits.RecordTypeBitCount +
				RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) +
				fieldLimits.ComponentMappingIdBitCount +
				fieldLimits.ScopeTransientIdBitCount +
				UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex) +
				(recordType == RdiDataLogRecordType.OuterScopeExit ? RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits) : 0);
		}

		/// <summary>
		/// The type is packed in RecordTypeBitCount bits and only those low bits survive, so every
		/// type value written here must fit in that width.
		/// </summary>
		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits, RdiDataLogRecordType recordType)
		{
			bitPacker.PackBits((byte)recordType, fieldLimits.RecordTypeBitCount);
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits(ScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
			bitPacker.PackCompressedUInt(ScopeFrameIndex);

			// This must test the same condition as Read and GetBitSize. If the three disagree, the
			// size is wrong and the reader loses its place.
			if (recordType == RdiDataLogRecordType.OuterScopeExit)
				ExitingScopeFrameStartPosition.Write(ref bitPacker, fieldLimits);
		}
	}

	/// <summary>
	/// The browsable method call that led into an outer scope: the caller's component, the data
	/// point of the call and the caller's frame index. A component of zero means no known caller.
	/// </summary>
	[DebuggerStepThrough]
	public partial struct RdiScopeCallerIdRecord
	{
		public readonly int ComponentMappingId;
		public readonly uint DataPointTransientId;
		public readonly uint ScopeFrameIndex;

		public RdiScopeCallerIdRecord(int componentMappingId, uint dataPointTransientId, uint scopeFrameIndex)
		{
			ComponentMappingId = componentMappingId;
			DataPointTransientId = dataPointTransientId;
			ScopeFrameIndex = scopeFrameIndex;
		}

		/// <summary>
		/// Reads no record type, because this record has none. It sits straight after the scope
		/// entry fields, so it must be read with the same unpacker right after
		/// RdiScopeLogDataRecord.Read.
		/// </summary>
		public static RdiScopeCallerIdRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			var componentMappingId = (int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
			var dataPointTransientId = unpacker.UnpackIntBits(fieldLimits.DataPointTransientIdBitCount);
			return new RdiScopeCallerIdRecord(componentMappingId, dataPointTransientId, unpacker.UnpackCompressedUInt());
		}

		/// <summary>
		/// Only a bit size is offered, since this record is never packed on its own. For example, a
		/// ScopeFrameIndex below 256 adds 2 + 8 = 10 bits to the component and data point widths.
		/// </summary>
		public int GetBitSize(RdiFieldLimits fieldLimits)
		{
			return fieldLimits.ComponentMappingIdBitCount + fieldLimits.DataPointTransientIdBitCount + UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex);
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			// The component id goes through a uint cast and is read back through an int cast, so
			// it survives only if it fits in ComponentMappingIdBitCount bits.
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits(DataPointTransientId, fieldLimits.DataPointTransientIdBitCount);
			bitPacker.PackCompressedUInt(ScopeFrameIndex);
		}
	}

	/// <summary>
	/// Marks the point where a scope stopped recording data because a limit was reached. Its
	/// layout needs no field limits: thread id, then the limit type as a byte.
	/// </summary>
	[DebuggerStepThrough]
	public struct RdiScopeLogDataLimitExceededRecord
	{
		public readonly int InterprocessThreadId;
		public readonly RdiDataLimitExceededType DataLimitExceededType;

		public RdiScopeLogDataLimitExceededRecord(int interprocessThreadId, RdiDataLimitExceededType dataLimitExceededType)
		{
			InterprocessThreadId = interprocessThreadId;
			DataLimitExceededType = dataLimitExceededType;
		}

		/// <summary>
		/// Needs no field limits. The thread id goes through the helper and the limit type is a
		/// whole byte, although Write still packs the record type before them using
		/// RecordTypeBitCount.
		/// </summary>
		public static RdiScopeLogDataLimitExceededRecord Read(UnsafeBitUnpacker unpacker)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			return new RdiScopeLogDataLimitExceededRecord(interprocessThreadId, (RdiDataLimitExceededType)unpacker.UnpackByte());
		}

		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			// The 8 is the limit type byte. With a 4-bit record type and a thread id of T bits,
			// the sum 4 + T + 8 bits goes to BitsToBytes.
			return RdiRecordHelper.BitsToBytes((uint)(fieldLimits.RecordTypeBitCount + RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) + 8));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			bitPacker.PackBits((byte)RdiDataLogRecordType.ScopeDataLimitExceeded, fieldLimits.RecordTypeBitCount);
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			// The enum is cast to a byte, so only values up to 255 come back unchanged when Read
			// casts the byte back.
			bitPacker.PackByte((byte)DataLimitExceededType);
		}
	}

	/// <summary>
	/// An async state machine (or runtime async method) giving up its thread at an await.
	/// </summary>
	[DebuggerStepThrough]
	public struct RdiStateMachinePausedRecord
	{
		public readonly int InterprocessThreadId;
		public readonly int ComponentMappingId;
		/// <summary>
		/// This id and OuterScopeFrameIndex below name the outer scope frame the paused state
		/// machine belongs to. The resumed record carries the same pair.
		/// </summary>
		public readonly uint OuterScopeTransientId;
		public readonly uint OuterScopeFrameIndex;

		public RdiStateMachinePausedRecord(int interprocessThreadId, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex)
		{
			InterprocessThreadId = interprocessThreadId;
			ComponentMappingId = componentMappingId;
			OuterScopeTransientId = outerScopeTransientId;
			OuterScopeFrameIndex = outerScopeFrameIndex;
		}

		public static RdiStateMachinePausedRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			var componentMappingId = (int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
			var outerScopeTransientId = unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount);
			// The frame index is the last field and is compressed. Its width comes from its own
			// two-bit prefix, not from RdiFieldLimits.
			return new RdiStateMachinePausedRecord(interprocessThreadId, componentMappingId, outerScopeTransientId, unpacker.UnpackCompressedUInt());
		}

		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			return RdiRecordHelper.BitsToBytes((uint)(fieldLimits.RecordTypeBitCount + RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) +
				fieldLimits.ComponentMappingIdBitCount + fieldLimits.ScopeTransientIdBitCount + UnsafeBitPacker.GetCompressedUIntBitSize(OuterScopeFrameIndex)));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			bitPacker.PackBits((byte)RdiDataLogRecordType.StateMachinePaused, fieldLimits.RecordTypeBitCount);
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits(OuterScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
			bitPacker.PackCompressedUInt(OuterScopeFrameIndex);
		}
	}

	/// <summary>
	/// A paused state machine carrying on, possibly on another thread. OriginPosition is its
	/// paused record, PauseTime the ticks it waited.
	/// </summary>
	[DebuggerStepThrough]
	public struct RdiStateMachineResumedRecord
	{
		public readonly int InterprocessThreadId;
		public readonly int ComponentMappingId;
		public readonly uint OuterScopeTransientId;
		public readonly uint OuterScopeFrameIndex;
		/// <summary>
		/// A fixed-width pointer to the matching paused record, packed at full width even though
		/// the frame index before it is compressed.
		/// </summary>
		public readonly RdiFilePointer OriginPosition;
		public readonly uint PauseTime;

		public RdiStateMachineResumedRecord(int interprocessThreadId, int componentMappingId, uint outerScopeTransientId, uint outerScopeFrameIndex, RdiFilePointer originPosition, uint pauseTime)
		{
			InterprocessThreadId = interprocessThreadId;
			ComponentMappingId = componentMappingId;
			OuterScopeTransientId = outerScopeTransientId;
			OuterScopeFrameIndex = outerScopeFrameIndex;
			OriginPosition = originPosition;
			PauseTime = pauseTime;
		}

		public static RdiStateMachineResumedRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			var componentMappingId = (int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
			var outerScopeTransientId = unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount);
			var outerScopeFrameIndex = unpacker.UnpackCompressedUInt();
			var originPosition = RdiFilePointer.Read(unpacker, fieldLimits);
			// PauseTime is read last, after the origin pointer, in the same order Write packs
			// them.
			return new RdiStateMachineResumedRecord(interprocessThreadId, componentMappingId, outerScopeTransientId, outerScopeFrameIndex, originPosition, unpacker.UnpackCompressedUInt());
		}

		/// <summary>
		/// Each compressed value costs 2 prefix bits plus whole bytes. A PauseTime of 70000 is at
		/// least 65536 and below 16777216, so it takes 2 + 3*8 = 26 bits, and even a PauseTime of 0
		/// still costs 10.
		/// </summary>
		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			return RdiRecordHelper.BitsToBytes((uint)(fieldLimits.RecordTypeBitCount + RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) +
				fieldLimits.ComponentMappingIdBitCount + fieldLimits.ScopeTransientIdBitCount + UnsafeBitPacker.GetCompressedUIntBitSize(OuterScopeFrameIndex) +
				RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits) + UnsafeBitPacker.GetCompressedUIntBitSize(PauseTime)));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			bitPacker.PackBits((byte)RdiDataLogRecordType.StateMachineResumed, fieldLimits.RecordTypeBitCount);
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits(OuterScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
			bitPacker.PackCompressedUInt(OuterScopeFrameIndex);
			OriginPosition.Write(ref bitPacker, fieldLimits);
			bitPacker.PackCompressedUInt(PauseTime);
		}
	}

	/// <summary>
	/// A link in a scope's chain of entered frames, kept in the index chain log. The scope table
	/// entry points at the newest link and each link at the one before.
	/// </summary>
	[DebuggerStepThrough]
	public struct RdiEnteredScopeFrameIndexRecord
	{
		public readonly int InterprocessThreadId;
		public readonly uint ScopeFrameIndex;
		public readonly RdiFilePointer FrameStartInLog;
		public readonly RdiFilePointer PreviousFrameIndexRecord;

		public RdiEnteredScopeFrameIndexRecord(int interprocessThreadId, uint scopeFrameIndex, RdiFilePointer frameStartInLog, RdiFilePointer previousFrameIndexRecord)
		{
			InterprocessThreadId = interprocessThreadId;
			ScopeFrameIndex = scopeFrameIndex;
			FrameStartInLog = frameStartInLog;
			PreviousFrameIndexRecord = previousFrameIndexRecord;
		}

		public static RdiEnteredScopeFrameIndexRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			var scopeFrameIndex = unpacker.UnpackCompressedUInt();
			var frameStartInLog = RdiFilePointer.Read(unpacker, fieldLimits);
			return new RdiEnteredScopeFrameIndexRecord(interprocessThreadId, scopeFrameIndex, frameStartInLog, RdiFilePointer.Read(unpacker, fieldLimits));
		}

		/// <summary>
		/// There is no RecordTypeBitCount term, because index chain records are written without a
		/// type. Whoever reads one must already know which kind sits at the pointer.
		/// </summary>
		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			// The factor 2 covers FrameStartInLog and PreviousFrameIndexRecord. Each is packed at
			// full pointer width, even when it is null.
			return RdiRecordHelper.BitsToBytes((uint)(RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) + UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex) +
				RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits) * 2));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackCompressedUInt(ScopeFrameIndex);
			FrameStartInLog.Write(ref bitPacker, fieldLimits);
			PreviousFrameIndexRecord.Write(ref bitPacker, fieldLimits);
		}
	}

	/// <summary>
	/// A link in a scope's chain of exited frames, which also knows where the frame ended.
	/// </summary>
	[DebuggerStepThrough]
	public partial struct RdiExitedScopeFrameIndexRecord
	{
		public readonly int InterprocessThreadId;
		public readonly uint ScopeFrameIndex;
		public readonly RdiFilePointer FrameStartInLog;
		/// <summary>
		/// Nullable, yet the constructor always sets a value and Read always reads one. Only a
		/// default-constructed record holds null here.
		/// </summary>
		public readonly RdiFilePointer? OuterFrameEndInLog;
		public readonly RdiFilePointer PreviousFrameIndexRecord;

		public RdiExitedScopeFrameIndexRecord(int interprocessThreadId, uint scopeFrameIndex, RdiFilePointer frameStartInLog, RdiFilePointer outerFrameEndInLog, RdiFilePointer previousFrameIndexRecord)
		{
			InterprocessThreadId = interprocessThreadId;
			ScopeFrameIndex = scopeFrameIndex;
			FrameStartInLog = frameStartInLog;
			OuterFrameEndInLog = outerFrameEndInLog;
			PreviousFrameIndexRecord = previousFrameIndexRecord;
		}

		public static RdiExitedScopeFrameIndexRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
			var scopeFrameIndex = unpacker.UnpackCompressedUInt();
			var frameStartInLog = RdiFilePointer.Read(unpacker, fieldLimits);
			var outerFrameEndInLog = RdiFilePointer.Read(unpacker, fieldLimits);
			return new RdiExitedScopeFrameIndexRecord(interprocessThreadId, scopeFrameIndex, frameStartInLog, outerFrameEndInLog, RdiFilePointer.Read(unpacker, fieldLimits));
		}

		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			// The factor 3 covers the frame start, the outer frame end and the previous link. It
			// holds even when the end is null, because Write still packs a pointer for it.
			return RdiRecordHelper.BitsToBytes((uint)(RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) + UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex) +
				RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits) * 3));
		}

		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackCompressedUInt(ScopeFrameIndex);
			FrameStartInLog.Write(ref bitPacker, fieldLimits);
			// GetValueOrDefault packs a pointer with container number 0 when no end is set. The
			// field therefore stays in the layout, and Read, which always reads three pointers,
			// stays aligned.
			OuterFrameEndInLog.GetValueOrDefault().Write(ref bitPacker, fieldLimits);
			PreviousFrameIndexRecord.Write(ref bitPacker, fieldLimits);
		}
	}
}
