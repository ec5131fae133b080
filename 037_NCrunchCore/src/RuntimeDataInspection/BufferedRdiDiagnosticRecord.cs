/*
 * Turns a decoded diagnostic record into a buffered log record. The thread id and diagnostic value
 * are copied, and the component mapping id, scope transient id and frame index are combined into
 * one scope frame identifier.
 */
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiDiagnosticRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiDiagnosticRecord(RdiDiagnosticRecord record, UnsafeBitUnpacker unpacker)
        {
            InterprocessThreadId = record.InterprocessThreadId;
            // The size is taken from the unpacker's byte count when the constructor runs, passed
            // through the full packaged-size calculation, so bytes unpacked later do not change
            // it.
            RecordSize = (int) RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);

            ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, record.ScopeTransientId, record.ScopeFrameIndex);
            DiagnosticValue = record.DiagnosticValue;
        }

        public int InterprocessThreadId { get; }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }

        public int RecordSize { get; }

        public RdiFilePointer FilePosition { get; set; }

        public uint DiagnosticValue { get; set; }

        public override string ToString()
        {
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:Diagnostic ({DiagnosticValue}): ScopeId={ScopeFrameIdentifier}";
        }
    }
}
