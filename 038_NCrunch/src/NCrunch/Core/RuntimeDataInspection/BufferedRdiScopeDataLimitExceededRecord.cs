/*
 * Holds a record marking that a scope's logged data exceeded its limit. It keeps only the thread
 * id and the packaged record size taken from the unpacker's byte count. It carries no scope
 * identity: reading ScopeFrameIdentifier throws NotSupportedException, so code handling records
 * generically must check for this type before asking.
 */
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiScopeDataLimitExceededRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiScopeDataLimitExceededRecord(RdiScopeLogDataLimitExceededRecord record, UnsafeBitUnpacker unpacker)
        {
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);
            InterprocessThreadId = record.InterprocessThreadId;
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier => throw new System.NotSupportedException();
        public int RecordSize { get; private set; }
        public RdiFilePointer FilePosition { get; set; }
        public int DataSize => 0;
        public int InterprocessThreadId { get; private set; }

        public override string ToString()
        {
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:ScopeDataLimitExceeded";
        }
    }
}
