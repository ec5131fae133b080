/*
 * Encodes and decodes the bit-packed data log entry for a reached data point: the thread id, the
 * data point transient id and the component mapping id. Write packs the record type first, but
 * Read starts at the thread id, so the caller must read the type itself before choosing this
 * reader. GetRecordSize counts the same fields as Write, type bits included, so the space can be
 * reserved before anything is packed.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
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
        /// Fields carry no markers, so they must come back in exactly the order and widths Write
        /// used. PackIntBits keeps only the low bits of each field, so an id wider than its limit
        /// in RdiFieldLimits comes back cut short.
        /// </summary>
        public static RdiDataPointLogDataRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
            var dataPointTransientId = unpacker.UnpackIntBits(fieldLimits.DataPointTransientIdBitCount);
            var componentMappingId = (Int32)unpacker.UnpackIntBits(fieldLimits.ComponentMappingIdBitCount);

            return new RdiDataPointLogDataRecord(interprocessThreadId, dataPointTransientId, componentMappingId);
        }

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
}
