/*
 * Represents a log record marking that a scope exceeded its data limit. It carries only the
 * writing thread and its packaged size, which is derived from the header bytes the unpacker
 * consumed.
 */
using System;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class BufferedRdiScopeDataLimitExceededRecord : IBufferedRdiLogRecord
    {
        public BufferedRdiScopeDataLimitExceededRecord(RdiScopeLogDataLimitExceededRecord record, UnsafeBitUnpacker unpacker)
        {
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)unpacker.TotalBytesUnpacked);
            InterprocessThreadId = record.InterprocessThreadId;
        }

        /// <summary>
        /// The record belongs to no scope frame, so callers must not read this property; it throws
        /// NotSupportedException.
        /// </summary>
        public RdiScopeFrameIdentifier ScopeFrameIdentifier => throw new NotSupportedException();
        public int RecordSize { get; private set; }
        public RdiFilePointer FilePosition { get; set; }
        public int DataSize => 0;
        public int InterprocessThreadId { get; private set; }

        public override string ToString()
        {
            return InterprocessThreadId + ": " + FilePosition.ContainerFileNumber + "/" + FilePosition.IndexInFile + ":ScopeDataLimitExceeded";
        }
    }
}
