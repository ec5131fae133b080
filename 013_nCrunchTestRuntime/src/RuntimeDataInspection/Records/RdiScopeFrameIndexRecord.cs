/*
 * Holds one scope-frame index entry for a thread and converts it to and from a bit-packed form.
 * Read and Write share one field order: thread id, compressed frame index, a parent flag bit, then
 * either the compressed parent index or the outer-frame-end pointer, then the frame-start and
 * previous-record pointers. GetRecordSize gives the byte count of that same layout.
 */
namespace nCrunch.TestRuntime.RuntimeDataInspection.Records
{
    public struct RdiScopeFrameIndexRecord
    {
        public const uint NoParent = uint.MaxValue;

        public readonly int InterprocessThreadId;
        public readonly uint ScopeFrameIndex;
        public readonly uint? ParentScopeFrameIndex;

        public RdiFilePointer FrameStartInLog;
        public RdiFilePointer? OuterFrameEndInLog;
        public RdiFilePointer PreviousFrameIndexRecord;

        public RdiScopeFrameIndexRecord(int interprocessThreadId, uint scopeFrameIndex, uint? parentScopeFrameIndex)
        {
            InterprocessThreadId = interprocessThreadId;
            ScopeFrameIndex = scopeFrameIndex;
            ParentScopeFrameIndex = parentScopeFrameIndex;

            // A struct constructor must assign every field, so the pointers start at their
            // defaults and the outer end stays unset until Read or the caller fills it.
            FrameStartInLog = default(RdiFilePointer);
            PreviousFrameIndexRecord = default(RdiFilePointer);
            OuterFrameEndInLog = null;
        }

        public static RdiScopeFrameIndexRecord Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            var interprocessThreadId = RdiRecordHelper.ReadInterprocessThreadId(unpacker);
            var scopeFrameIndex = unpacker.UnpackCompressedUInt();
            RdiScopeFrameIndexRecord result;

            // A set bit means a parent index follows; otherwise the outer-frame-end pointer takes
            // its place, so exactly one of the two is present.
            if (unpacker.UnpackBit())
                result = new RdiScopeFrameIndexRecord(interprocessThreadId, scopeFrameIndex, unpacker.UnpackCompressedUInt());
            else
            {
                result = new RdiScopeFrameIndexRecord(interprocessThreadId, scopeFrameIndex, null)
                         {
                             OuterFrameEndInLog = RdiFilePointer.Read(unpacker, fieldLimits)
                         };
            }
            
            result.FrameStartInLog = RdiFilePointer.Read(unpacker, fieldLimits);
            result.PreviousFrameIndexRecord = RdiFilePointer.Read(unpacker, fieldLimits);
            return result;
        }

        public uint GetRecordSize(RdiFieldLimits fieldLimits)
        {
            // Counts bits for the layout Write produces, with 1 bit for the flag and pointers at
            // their uncompressed size, then converts to bytes. With a parent it adds the parent
            // index and two pointers; without one it adds three pointers.
            return RdiRecordHelper.BitsToBytes((uint) (
                RdiRecordHelper.GetInterprocessThreadIdBitSize(InterprocessThreadId)
                + UnsafeBitPacker.GetCompressedUIntBitSize(ScopeFrameIndex)
                + 1
                + (ParentScopeFrameIndex.HasValue
                       ? UnsafeBitPacker.GetCompressedUIntBitSize(ParentScopeFrameIndex.Value)
                         + RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits)*2
                       : RdiFilePointer.GetRecordBitSizeWithoutCompression(fieldLimits)*3))
                );
        }

        public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
        {
            RdiRecordHelper.WriteInterprocessThreadId(ref bitPacker, InterprocessThreadId);
            bitPacker.PackCompressedUInt(ScopeFrameIndex);
            bitPacker.PackBit(ParentScopeFrameIndex.HasValue);
            
            // When there is no parent, OuterFrameEndInLog must have a value, or .Value throws
            // InvalidOperationException.
            if (ParentScopeFrameIndex.HasValue)
                bitPacker.PackCompressedUInt(ParentScopeFrameIndex.Value);
            else
                OuterFrameEndInLog.Value.Write(ref bitPacker, fieldLimits);
            
            FrameStartInLog.Write(ref bitPacker, fieldLimits);
            PreviousFrameIndexRecord.Write(ref bitPacker, fieldLimits);
        }

        /// <summary>
        /// A record counts as null when its frame-start pointer is null.
        /// </summary>
        public bool IsNull => FrameStartInLog.IsNull;
    }
}
