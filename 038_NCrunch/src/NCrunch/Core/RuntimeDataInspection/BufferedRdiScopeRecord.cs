/*
 * Holds a buffered scope entry or exit record. BeginScope and BeginScopeWithCaller count as
 * entries, and every other record type counts as an exit. An EndScope record keeps the position
 * where the exiting frame started. A BeginScopeWithCaller record reads a caller id from the
 * unpacker before the size is taken, so those bytes are included in RecordSize.
 */
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiScopeRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiScopeRecord(RdiScopeLogDataRecord record, RdiDataLogRecordType recordType, UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record);
            // Any type other than the two begin kinds, including EndScope, makes this record an
            // exit.
            IsScopeEntry = recordType == RdiDataLogRecordType.BeginScope || recordType == RdiDataLogRecordType.BeginScopeWithCaller;
            InterprocessThreadId = record.InterprocessThreadId;

            // Only one of the two optional values is filled, and only for these two record types.
            // Every other type leaves both null.
            if (recordType == RdiDataLogRecordType.EndScope)
                OuterScopeEntryPosition = record.ExitingScopeFrameStartPosition;
            else if (recordType == RdiDataLogRecordType.BeginScopeWithCaller)
                CallerId = RdiScopeCallerIdRecord.Read(unpacker, fieldLimits);

            // This must follow the caller id read, otherwise the caller id bytes would be left out
            // of the packaged size.
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }
        public int RecordSize { get; }
        public int DataSize => 0;

        public bool IsScopeEntry { get; }
        public bool IsScopeExit => !IsScopeEntry;

        public int InterprocessThreadId { get; }
        public RdiFilePointer? OuterScopeEntryPosition { get; }
        public RdiFilePointer FilePosition { get; set; }
        public RdiScopeCallerIdRecord? CallerId { get; }

        public override string ToString()
        {
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:{(IsScopeEntry ? "ScopeEntry: ScopeId=" : "ScopeExit: ScopeId=")}{ScopeFrameIdentifier}";
        }
    }
}
