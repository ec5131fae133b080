/*
 * Turns a decoded state-machine-paused record into a buffered log record. It keeps only the thread
 * id, a size derived from the unpacker's byte count, and a scope frame identifier.
 */
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiStateMachinePausedRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiStateMachinePausedRecord(RdiStateMachinePausedRecord record, UnsafeBitUnpacker unpacker)
        {
            InterprocessThreadId = record.InterprocessThreadId;
            RecordSize = (int) RdiStructureSizes.GetFullPackagedRecordSize((uint) unpacker.TotalBytesUnpacked);

            // The identifier is built from the outer scope's transient id and frame index, the
            // same fields the resumed record uses.
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, record.OuterScopeTransientId, record.OuterScopeFrameIndex);
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }

        public int RecordSize { get; }

        public int InterprocessThreadId { get; }

        /// <summary>
        /// The constructor does not set this, but ToString reads its file number and index, so
        /// assign it before printing.
        /// </summary>
        public RdiFilePointer FilePosition { get; set; }

        public override string ToString()
        {
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:StateMachinePaused: ScopeId={ScopeFrameIdentifier}";
        }
    }
}
