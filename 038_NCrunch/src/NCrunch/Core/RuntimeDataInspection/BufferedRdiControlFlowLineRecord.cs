/*
 * Holds a decoded control-flow line record from a runtime data inspection log. The constructor
 * copies the thread id, execution time and coverage marker from the raw record and works out the
 * record size from the bytes the unpacker has consumed. FilePosition is not set here. GetDetails
 * and ToString both read it, so it needs a value first, and GetDetails turns it into a log
 * position using the data file size captured at construction.
 */
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiControlFlowLineRecord : IBufferedRdiLogRecord
    {
        private int _dataFileSize;
        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }

        public BufferedRdiControlFlowLineRecord(RdiControlFlowLineRecord record, UnsafeBitUnpacker unpacker, int dataFileSize)
        {
            InterprocessThreadId = record.InterprocessThreadId;
            // The size comes from the unpacker's byte count at this moment, so it covers exactly
            // what was unpacked for this record before the constructor ran.
            RecordSize = (int) RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);

            ExecutionTime = record.ExecutionTime;
            CoverageMarkerIndex = record.CoverageMarkerIndex;
            // This identifier has no thread id component, unlike the scope-entry form built for
            // data points.
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, record.ScopeTransientId);
            _dataFileSize = dataFileSize;
        }

        public uint ExecutionTime { get; set; }
        public int CoverageMarkerIndex { get; set; }
        public int RecordSize { get; private set; }

        public int InterprocessThreadId { get; private set; }
        public RdiFilePointer FilePosition { get; set; }

        public RdiControlFlowLineDetails GetDetails()
        {
            return new RdiControlFlowLineDetails(ExecutionTime, FilePosition.CalculateLogPosition(_dataFileSize));
        }

        public override string ToString()
        {
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:ControlFlow: ScopeId={ScopeFrameIdentifier.ScopeTransientId}, Marker={CoverageMarkerIndex}";
        }
    }
}
