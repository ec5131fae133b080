/*
 * Decodes a scope entry or exit record from the runtime data log. The record type decides which
 * extra data is kept. An outer exit keeps the file position where its frame began, and an outer
 * entry reads a caller id from the remaining packed data. Inner entries and exits keep neither,
 * leaving both nullable properties null.
 */
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiScopeRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiScopeRecord(RdiScopeLogDataRecord record, RdiDataLogRecordType recordType, UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record);
            // Only the two entry types count as entries; every other record type passed here is
            // treated as an exit.
            IsScopeEntry = recordType == RdiDataLogRecordType.OuterScopeEntry || recordType == RdiDataLogRecordType.InnerScopeEntry;
            InterprocessThreadId = record.InterprocessThreadId;
            if (recordType == RdiDataLogRecordType.OuterScopeExit)
                OuterScopeEntryPosition = record.ExitingScopeFrameStartPosition;
            else if (recordType == RdiDataLogRecordType.OuterScopeEntry)
                CallerId = RdiScopeCallerIdRecord.Read(unpacker, fieldLimits);

            // Taken after the optional caller id read, so the bytes of that caller id are included
            // in the size.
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
            return InterprocessThreadId + ": " + FilePosition.ContainerFileNumber + "/" + FilePosition.IndexInFile + ":" + (IsScopeEntry ? "ScopeEntry: ScopeId=" : "ScopeExit: ScopeId=") + ScopeFrameIdentifier;
        }
    }
}
