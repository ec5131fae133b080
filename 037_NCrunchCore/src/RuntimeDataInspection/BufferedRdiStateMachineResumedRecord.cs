/*
 * Turns a decoded state-machine-resumed record into a buffered log record. It copies the thread
 * id, origin position and pause time, and keys the record by the mapping id and the outer scope's
 * transient id and frame index, as the paused record does. The size comes from the unpacker's byte
 * count at construction.
 */
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiStateMachineResumedRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiStateMachineResumedRecord(RdiStateMachineResumedRecord record, UnsafeBitUnpacker unpacker)
        {
            InterprocessThreadId = record.InterprocessThreadId;
            RecordSize = (int) RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);

            OriginPosition = record.OriginPosition;
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, record.OuterScopeTransientId, record.OuterScopeFrameIndex);
            PauseTime = record.PauseTime;
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }

        public int RecordSize { get; }

        public int InterprocessThreadId { get; }

        public RdiFilePointer OriginPosition { get; }

        /// <summary>
        /// This is the only settable member, and the constructor leaves it unassigned.
        /// </summary>
        public RdiFilePointer FilePosition { get; set; }

        public uint PauseTime { get; }

        public override string ToString()
        {
            // The text leaves out OriginPosition and PauseTime.
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:StateMachineResumed: ScopeId={ScopeFrameIdentifier}";
        }
    }
}
