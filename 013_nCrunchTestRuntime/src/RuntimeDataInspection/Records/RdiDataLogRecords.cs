/*
 * Encodes and decodes bit-packed log records for runtime data inspection. Each record's Write
 * packs a record-type tag and then its fields. Its static Read unpacks only the fields, in the
 * same order, so the caller must already have consumed the tag. GetRecordSize adds up the same bit
 * widths that Write produces and rounds the total up to whole bytes. Id fields take their widths
 * from RdiFieldLimits. Thread ids and execution times use the prefix codes defined here, and some
 * counters use the packer's compressed unsigned form.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection.Records
{
    public enum RdiDataLimitExceededType : byte
    {
        NotExceeded = 0,
        UserDefinedLimit = 1,
        SnapshotStorageLimit = 2,
        ReservedDiskSpaceLimit = 3
    }

    /// <summary>
    /// Written in RecordTypeBitCount bits, so that width must hold the highest value used
    /// (Diagnostic = 9 needs at least 4 bits).
    /// </summary>
    public enum RdiDataLogRecordType : byte
    {
        Empty = 0,
        OuterScopeEntry = 1,
        InnerScopeEntry = 2,
        OuterScopeExit = 3,
        DataPoint = 4,
        ScopeDataLimitExceeded = 5,
        ControlFlowLine = 6,
        StateMachinePaused = 7,
        StateMachineResumed = 8,
        Diagnostic = 9
    }

    [DebuggerStepThrough]
    public struct RdiDataPointLogDataRecord
    {
        public readonly Int32 InterprocessThreadId;
        public readonly UInt32 DataPointTransientId;
        public readonly Int32 ComponentMappingId;

        public RdiDataPointLogDataRecord(Int32 interprocessThreadId, UInt32 dataPointTransientId, Int32 componentMappingId)
        {
            InterprocessThreadId = interprocessThreadId;
            DataPointTransientId = dataPointTransientId;
            ComponentMappingId = componentMappingId;
        }
            
        /// <summary>
        /// Field order must match Write exactly: thread id, data point id, component mapping id.
        /// Any change to one side must be made to the other and to GetRecordSize.
        /// </summary>
        public static RdiDataPointLogDataRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
            var dataPointTransientId = unpacker.UnpackIntBits(fieldLimits.DataPointTransientIdBitCount);
            var componentMappingId = (Int32)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);

            return new RdiDataPointLogDataRecord(interprocessThreadId, dataPointTransientId, componentMappingId);
        }

        /// <summary>
        /// Example with RecordTypeBitCount 4, thread id 3 (5 bits), data point id width 12 and
        /// component id width 10: 4 + 5 + 12 + 10 = 31 bits, which rounds up to 4 bytes.
        /// </summary>
        public UInt32 GetRecordSize(RdiFieldLimits fieldLimits)
        {
            var recordSizeInBits = fieldLimits.RecordTypeBitCount;
            recordSizeInBits += RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId);
            recordSizeInBits += fieldLimits.DataPointTransientIdBitCount;
            recordSizeInBits += fieldLimits.ComponentMappingIdBitCount;

            return RdiRecordHelper.BitsToBytes((UInt32) recordSizeInBits);
        }

        public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
        {
            bitPacker.PackBits((Byte) RdiDataLogRecordType.DataPoint, fieldLimits.RecordTypeBitCount);
            RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
            bitPacker.PackIntBits(DataPointTransientId, fieldLimits.DataPointTransientIdBitCount);
            bitPacker.PackIntBits((UInt32) ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
        }
    }


    /// <summary>
    /// Holds one coverage marker hit inside a scope, together with a tick count that is encoded
    /// with a variable-length prefix.
    /// </summary>
    [DebuggerStepThrough]
    public struct RdiControlFlowLineRecord
    {
        public readonly Int32 InterprocessThreadId;
        public readonly Int32 ComponentMappingId;
        public readonly Int32 CoverageMarkerIndex;
        public readonly UInt32 ScopeTransientId;
        public readonly UInt32 ExecutionTime;

        public RdiControlFlowLineRecord(Int32 interprocessThreadId, Int32 componentMappingId, Int32 coverageMarkerIndex, UInt32 scopeTransientId, UInt32 executionTime)
        {
            InterprocessThreadId = interprocessThreadId;
            ComponentMappingId = componentMappingId;
            CoverageMarkerIndex = coverageMarkerIndex;
            ExecutionTime = executionTime;
            ScopeTransientId = scopeTransientId;
        }

        /// <summary>
        /// Reads thread id, component id, marker index, scope id and then the variable-length tick
        /// count, which is the same order Write uses.
        /// </summary>
        public static RdiControlFlowLineRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
            var componentMappingId = (Int32)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
            var coverageMarkerIndex = (Int32)unpacker.UnpackIntBits(fieldLimits.CoverageMarkerIndexBitCount);
            var scopeTransientId = unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount);
            var executionTime = readExecutionTime(unpacker);

            return new RdiControlFlowLineRecord(interprocessThreadId, componentMappingId, coverageMarkerIndex, scopeTransientId, executionTime);
        }

        public UInt32 GetRecordSize(RdiFieldLimits fieldLimits)
        {
            var recordSizeInBits = fieldLimits.RecordTypeBitCount;
            recordSizeInBits += RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId);
            recordSizeInBits += fieldLimits.ComponentMappingIdBitCount;
            recordSizeInBits += fieldLimits.CoverageMarkerIndexBitCount;
            recordSizeInBits += fieldLimits.ScopeTransientIdBitCount;
            // Must stay in step with WriteTickCount, or the reserved size will differ from the
            // bits actually written.
            recordSizeInBits += getExecutionTimeBitSize(ExecutionTime);

            return RdiRecordHelper.BitsToBytes((UInt32) recordSizeInBits);
        }

        public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
        {
            bitPacker.PackBits((Byte)RdiDataLogRecordType.ControlFlowLine, fieldLimits.RecordTypeBitCount);
            RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
            bitPacker.PackIntBits((UInt32)ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
            bitPacker.PackIntBits((UInt32)CoverageMarkerIndex, fieldLimits.CoverageMarkerIndexBitCount);
            bitPacker.PackIntBits(ScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
            WriteTickCount(ref bitPacker, ExecutionTime);
        }

        /// <summary>
        /// Mirrors the prefix code in WriteTickCount. Zero costs 1 bit, 1–255 cost 10 bits,
        /// 256–65535 cost 19 bits, and anything larger costs 35 bits. For example, 300 ticks gives
        /// 3 prefix bits plus 16 = 19.
        /// </summary>
        private static Int32 getExecutionTimeBitSize(UInt32 tickCount)
        {
            if (tickCount == 0)
            {
                return 1;
            }

            if (tickCount < (1 << 8))
            {
                return 1 + 1 + 8;
            }

            if (tickCount < (1 << 16))
            {
                return 1 + 1 + 1 + 16;
            }

            return 1 + 1 + 1 + 32;
        }

        /// <summary>
        /// The count of leading 0 bits before the first 1 selects the payload width: none, 8, or
        /// 16. Three 0 bits with no 1 mean a full 32-bit value follows. Example: 200 is written as
        /// bits 0, 1 and then 200 in 8 bits.
        /// </summary>
        private static void WriteTickCount(ref UnsafeBitPacker bitPacker, UInt32 tickCount)
        {
            if (tickCount == 0)
            {
                bitPacker.PackBit(true);
                return;
            }
            if (tickCount < (1 << 8))
            {
                bitPacker.PackBit(false);
                bitPacker.PackBit(true);
                bitPacker.PackBits((Byte) tickCount, 8);
                return;
            }
            if (tickCount < (1 << 16))
            {
                bitPacker.PackBit(false);
                bitPacker.PackBit(false);
                bitPacker.PackBit(true);
                bitPacker.PackIntBits(tickCount, 16);
                return;
            }

            bitPacker.PackBit(false);
            bitPacker.PackBit(false);
            bitPacker.PackBit(false);
            bitPacker.PackInt((Int32) tickCount);
        }

        /// <summary>
        /// Reads the prefix one bit at a time and stops at the first 1. Reaching the third 0 means
        /// a 32-bit payload follows, with no further marker bit.
        /// </summary>
        private static UInt32 readExecutionTime(UnsafeBitUnpacker unpacker)
        {
            if (unpacker.UnpackBit())
            {
                return 0;
            }
            if (unpacker.UnpackBit())
            {
                return unpacker.UnpackBits(8);
            }
            if (unpacker.UnpackBit())
            {
                return unpacker.UnpackIntBits(16);
            }
            return unpacker.UnpackIntBits(32);
        }
    }

    /// <summary>
    /// Holds a diagnostic value tied to a component, a scope and a frame index within that scope.
    /// </summary>
    [DebuggerStepThrough]
    public struct RdiDiagnosticRecord
    {
        public readonly Int32 InterprocessThreadId;
        public readonly Int32 ComponentMappingId;
        public readonly UInt32 ScopeTransientId;
        public readonly UInt32 ScopeFrameIndex;
        public readonly UInt32 DiagnosticValue;

        public RdiDiagnosticRecord(Int32 interprocessThreadId, Int32 componentMappingId, UInt32 scopeTransientId, UInt32 scopeFrameIndex, UInt32 diagnosticValue)
        {
            InterprocessThreadId = interprocessThreadId;
            ComponentMappingId = componentMappingId;
            ScopeTransientId = scopeTransientId;
            ScopeFrameIndex = scopeFrameIndex;
            DiagnosticValue = diagnosticValue;
        }

        public static RdiDiagnosticRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            var interprocessThreadId    = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
            var componentMappingId      = (Int32)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);
            var scopeTransientId        = unpacker.UnpackIntBits(fieldLimits.ScopeTransientIdBitCount);
            // Frame index and diagnostic value use the packer's compressed unsigned form, so
            // GetRecordSize sizes them with GetCompressedUIntBitSize.
            var scopeFrameIndex         = unpacker.UnpackCompressedUInt();
            var diagnosticValue         = unpacker.UnpackCompressedUInt();

            return new RdiDiagnosticRecord(interprocessThreadId, componentMappingId, scopeTransientId, scopeFrameIndex, diagnosticValue);
        }

        public UInt32 GetRecordSize(RdiFieldLimits fieldLimits)
        {
            var recordSizeInBits = fieldLimits.RecordTypeBitCount;
            recordSizeInBits += RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId);
            recordSizeInBits += fieldLimits.ComponentMappingIdBitCount;
            recordSizeInBits += fieldLimits.ScopeTransientIdBitCount;
            recordSizeInBits += UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex);
            recordSizeInBits += UnsafeBitPacker.GetCompressedUIntBitSize(DiagnosticValue);

            return RdiRecordHelper.BitsToBytes((UInt32) recordSizeInBits);
        }

        public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
        {
            bitPacker.PackBits((Byte) RdiDataLogRecordType.Diagnostic, fieldLimits.RecordTypeBitCount);
            RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
            bitPacker.PackIntBits((UInt32) ComponentMappingId, fieldLimits.ComponentMappingIdBitCount);
            bitPacker.PackIntBits(ScopeTransientId, fieldLimits.ScopeTransientIdBitCount);
            bitPacker.PackCompressedUInt(ScopeFrameIndex);
            bitPacker.PackCompressedUInt(DiagnosticValue);
        }
    }

    [DebuggerStepThrough]
    public static class RdiRecordHelper
    {
        /// <summary>
        /// Rounds up to whole bytes: 31 bits gives 3 with remainder 7, so 4 bytes; 32 bits gives
        /// exactly 4; 0 bits gives 0.
        /// </summary>
        public static UInt32 BitsToBytes(UInt32 bits)
        {
            UInt32 bytes = bits / 8;
            if (bits % 8 == 0) return bytes;
            return bytes + 1;
        }

        /// <summary>
        /// Matches the three branches of WriteInterprocessThreadId: ids below 16 cost 5 bits,
        /// 16–255 cost 10 bits, and 256 or more cost 34 bits.
        /// </summary>
        public static Int32 GetInterprocessThreadIdBitSize(Int32 interprocessThreadId)
        {
            if (interprocessThreadId >= 256) return 2 + 32;
            if (interprocessThreadId >= 16) return 2 + 8;
            return 1 + 4;
        }

        /// <summary>
        /// A prefix of 0 means a 4-bit id follows, 1 then 0 means a byte follows, and 1 then 1
        /// means a full Int32 follows.
        /// </summary>
        public static Int32 ReadInterprocessThreadId(UnsafeBitUnpacker unpacker)
        {
            Int32 interprocessThreadId;
            if (unpacker.UnpackBit())
            {
                if (unpacker.UnpackBit())
                {
                    interprocessThreadId = unpacker.UnpackInt();
                }
                else
                {
                    interprocessThreadId = unpacker.UnpackByte();
                }
            }
            else
            {
                interprocessThreadId = (Int32)unpacker.UnpackIntBits(4);
            }
            return interprocessThreadId;
        }

        /// <summary>
        /// Example: id 20 is written as bits 1, 0 and then the byte 20. Id 7 is written as bit 0
        /// and then 7 in four bits. Id 300 is written as bits 1, 1 and then the full Int32.
        /// </summary>
        public static void WriteInterprocessThreadId(ref UnsafeBitPacker bitPacker, Int32 interprocessThreadId)
        {
            if (interprocessThreadId >= 256)
            {
                bitPacker.PackBit(true);
                bitPacker.PackBit(true);
                bitPacker.PackInt(interprocessThreadId);
            }
            else
            {
                if (interprocessThreadId >= 16)
                {
                    bitPacker.PackBit(true);
                    bitPacker.PackBit(false);
                    bitPacker.PackByte((Byte)interprocessThreadId);
                }
                else
                {
                    bitPacker.PackBit(false);
                    bitPacker.PackIntBits((UInt32)interprocessThreadId, 4);
                }
            }
        }
    }
}
