using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
    public partial class SharedMemoryLogBuffer
    {
        /// <summary>
        /// Builds one record in the scratch buffer and copies it into the shared ring under the log
        /// lock. A record is a header word (0xFE in the top byte, then the number of bytes that
        /// follow it), the LogDataChunk, and the run of terminator bytes that DumpLogToText scans
        /// for.
        /// </summary>
        private unsafe void writeToLogUsingBuffer(LogVerbosity verbosity, string value, int chunkSize, int terminatedChunkSize, byte* buffer)
        {
            var record = new UnsafeBufferHandler(buffer, terminatedChunkSize);

            record.WriteUInt32(0, 0xFE000000u | (uint)(terminatedChunkSize - 4));
            LogDataChunk.WriteChunk(record, value, 4, verbosity);
            record.WriteUInt64(4 + chunkSize, FullChunkTerminator);

            _logLock.DoWithLock(() =>
            {
                _writerThreadCount.InterlockedIncrement();
                _writingBytesInProgress.SetTo(terminatedChunkSize);
                try
                {
                    writeDataToSharedMemory(record, terminatedChunkSize);
                }
                finally
                {
                    _writingBytesInProgress.SetTo(0);
                    _writerThreadCount.InterlockedDecrement();
                }
            });
        }
    }
}
