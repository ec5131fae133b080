/*
 * Encodes a diagnostic record as a bit-packed log entry. The record holds a thread ID, a component
 * mapping ID, a scope ID, a scope frame index and a diagnostic value. The mapping and scope IDs
 * use the fixed widths in fieldLimits. The frame index and the diagnostic value use the packer's
 * compressed uint form, so their size varies with magnitude.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	[DebuggerStepThrough]
	public struct RdiDiagnosticRecord
	{
		public readonly int InterprocessThreadId;
		public readonly int ComponentMappingId;
		public readonly uint ScopeTransientId;
		public readonly uint ScopeFrameIndex;
		public readonly uint DiagnosticValue;

		public RdiDiagnosticRecord(int interprocessThreadId, int componentMappingId, uint scopeTransientId, uint scopeFrameIndex, uint diagnosticValue)
		{
			InterprocessThreadId = interprocessThreadId;
			ComponentMappingId = componentMappingId;
			ScopeTransientId = scopeTransientId;
			ScopeFrameIndex = scopeFrameIndex;
			DiagnosticValue = diagnosticValue;
		}

		/// <summary>
		/// Reads the fields in Write's order, starting after the record type bits, which the caller
		/// must already have consumed.
		/// </summary>
		public static RdiDiagnosticRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
		{
			return new RdiDiagnosticRecord(
				RdiRecordHelper.ReadInterprocessThreadId(unpacker),
				(int)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount),
				unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount),
				unpacker.UnpackCompressedUInt(),
				unpacker.UnpackCompressedUInt());
		}

		/// <summary>
		/// Adds the same widths Write uses, including the compressed sizes of both variable fields,
		/// and rounds up to whole bytes with BitsToBytes.
		/// </summary>
		public uint GetRecordSize(RdiFieldLimits fieldLimits)
		{
			return RdiRecordHelper.BitsToBytes((uint)(fieldLimits.RecordTypeBitCount +
				RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId) +
				fieldLimits.ComponentMappingIdBitCount +
				fieldLimits.ScopeTransientIdBitCount +
				UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex) +
				UnsafeBitPacker.GetCompressedUIntBitSize(DiagnosticValue)));
		}

		/// <summary>
		/// Packs the record type first, then the fields in exactly the order Read expects.
		/// </summary>
		public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
		{
			bitPacker.PackBits((byte)RdiDataLogRecordType.Diagnostic, fieldLimits.RecordTypeBitCount);

			RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
			bitPacker.PackIntBits((uint)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
			bitPacker.PackIntBits(ScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
			bitPacker.PackCompressedUInt(ScopeFrameIndex);
			bitPacker.PackCompressedUInt(DiagnosticValue);
		}
	}
}
