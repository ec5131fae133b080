/*
 * Wraps a decoded control-flow line record from the runtime data log, keeping its thread,
 * execution time, coverage marker and scope identity, plus its packaged size so a reader can step
 * past it. The caller assigns FilePosition after construction, and GetDetails combines that
 * position with the data file size to report where the line sits in the log.
 */
using System;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiControlFlowLineRecord : IBufferedRdiLogRecord
    {
        private int _dataFileSize;

        public BufferedRdiControlFlowLineRecord(RdiControlFlowLineRecord record, UnsafeBitUnpacker unpacker, int dataFileSize)
        {
            InterprocessThreadId = record.InterprocessThreadId;
            // The size comes from the bytes the unpacker has already consumed for this record, so
            // the record must be fully unpacked before this constructor runs.
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);
            ExecutionTime = record.ExecutionTime;
            CoverageMarkerIndex = record.CoverageMarkerIndex;
            // Control-flow lines carry no reference value, so the third part is UInt32.MaxValue,
            // the same value data-point records use for non-Ref types.
            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, record.ScopeTransientId, UInt32.MaxValue);
            _dataFileSize = dataFileSize;
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }
        public uint ExecutionTime { get; set; }
        public int CoverageMarkerIndex { get; set; }
        public int RecordSize { get; private set; }
        public int InterprocessThreadId { get; private set; }
        public RdiFilePointer FilePosition { get; set; }

        public RdiControlFlowLineDetails GetDetails()
        {
            return new RdiControlFlowLineDetails(
                executionTime: ExecutionTime,
                logPosition: FilePosition.CalculateLogPosition(_dataFileSize));
        }

        public override string ToString()
        {
            return InterprocessThreadId + ": " + FilePosition.ContainerFileNumber + "/" + FilePosition.IndexInFile + ":ControlFlow: ScopeId=" + ScopeFrameIdentifier.ScopeTransientId + ", Marker=" + CoverageMarkerIndex;
        }
    }
}
