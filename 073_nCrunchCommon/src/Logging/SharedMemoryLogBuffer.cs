/*
 * Keeps a ring buffer of log chunks in named shared memory, so that several processes can write
 * log text and registered listeners can read it. The first 272 bytes hold control values at fixed
 * offsets: the writer position, two spin locks, the byte total, the writer counters, a listener
 * lock and the listener table. Data fills the rest and wraps back to offset 272. Write filters a
 * message by verbosity and hands it with a temporary buffer to writeToLogUsingBuffer.
 * writeDataToSharedMemory copies a prepared chunk in sections that fit before the end, waits until
 * every listener has room, and wakes waiting listeners. Chunks are separated by runs of 0xFF
 * bytes, which findNextLogStartPosition scans for when DumpLogToText rebuilds the text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using nCrunch.Common.Buffering;
using nCrunch.Common.Threading;

namespace nCrunch.Common.Logging
{
    /// <summary>
    ///     81920 byte chunk size is to match Windows pipes buffer sizes
    /// </summary>
    [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
    public partial class SharedMemoryLogBuffer : IDisposable, ILogTarget
    {
        /// <summary>
        /// Data always begins at this offset and the control values sit at fixed offsets below it,
        /// so changing this size moves every data position.
        /// </summary>
        public const int BufferControlSectionSize = 272; // 256 (control info section) + 16 (max alignment padding)
        private const string StaticLogVerbosityEnvironmentVariableName = "NCrunch.StaticLogVerbosity";
        /// <summary>
        /// Chunk boundaries are marked by runs of this byte; findNextLogStartPosition treats a run
        /// of exactly NumberOfTerminationCharacters of them as the end of a chunk.
        /// </summary>
        public const byte ChunkTerminatorCharacter = 0xff;
        /// <summary>
        /// All-ones 32-bit and 64-bit values, equal to four and eight ChunkTerminatorCharacter
        /// bytes read as one word.
        /// </summary>
        public const uint HalfChunkTerminator = uint.MaxValue;
        public const ulong FullChunkTerminator = ulong.MaxValue;
        public const int NumberOfTerminationCharacters = 8;
        public const uint ChunkIntegrityCheckFlag = 0xFE0F0000;
        /// <summary>
        /// 16,777,215 bytes; Write splits any terminated chunk larger than this.
        /// </summary>
        private const int MaxChunkSize = 64 * 256 * 1024 - 1;
        /// <summary>
        /// Null means no verbosity filtering; set from the environment variable by each constructor
        /// or directly by SetStaticLogVerbosity.
        /// </summary>
        private static LogVerbosity? _staticVerbosity;
        private readonly LogListenerTable _listenerTable;
        private readonly SystemWideSpinLock _logLock;
        private readonly CommonSharedMemory _sharedMemory;
        private readonly int _bufferSize;
        private readonly int _bufferDataStart;
        private readonly int _usableBufferSize;

        private readonly SystemWideSpinLock _writeSyncLock;
        /// <summary>
        /// These counters live in shared memory rather than in the object, so every process
        /// attached to the buffer sees the same values.
        /// </summary>
        private LogBufferValue32 _writerPosition;
        private LogBufferValue32 _writerThreadCount;
        private LogBufferValue32 _writingBytesInProgress;
        private LogBufferValue64 _totalBytesWritten;
        private volatile bool _isDisposed;
        /// <summary>
        /// Counts the 1 ms sleeps a writer spent waiting for listeners to make room.
        /// </summary>
        private int _listenerContentionCounter;

        /// <summary>
        /// Stores the threshold for this process and publishes it in the environment, where the
        /// constructor of each later instance reads it back.
        /// </summary>
        public static void SetStaticLogVerbosity(LogVerbosity verbosity)
        {
            _staticVerbosity = verbosity;
            Environment.SetEnvironmentVariable(StaticLogVerbosityEnvironmentVariableName, verbosity.ToString());
        }

        private void applyStaticLogVerbosity()
        {
            var rawVerbosity = Environment.GetEnvironmentVariable(StaticLogVerbosityEnvironmentVariableName);
            if (rawVerbosity != null)
            {
                // Enum.Parse throws on a name that is not a LogVerbosity member, so a bad variable
                // value makes construction fail.
                _staticVerbosity = (LogVerbosity)Enum.Parse(typeof(LogVerbosity), rawVerbosity);
            }
        }

        public SharedMemoryLogBuffer(int preferredSize = 0)
        {
            if (preferredSize == 0)
            {
                preferredSize = 15000000;
            }

            applyStaticLogVerbosity();
            var bufferSize = LogBufferSyncHelper.ResolveLogBufferSize(preferredSize);
            // Total mapped size is the control section plus the data area rounded by
            // AlignToMultipleOf4.
            _bufferSize = BufferControlSectionSize + bufferSize.AlignToMultipleOf4();
            _sharedMemory = new CommonSharedMemory(LogBufferSyncHelper.LogBufferName, _bufferSize);

            var handler = _sharedMemory.Handler;

            // Offset 0 holds the writer position; the locks and counters below take the following
            // offsets up to the listener table at 44.
            _writerPosition = new LogBufferValue32(_sharedMemory.Handler, 0);

            _bufferDataStart = BufferControlSectionSize;
            _logLock = new SystemWideSpinLock(handler.GetIntPtrPointerAt(4)); // Consumes 8 bytes
            _writeSyncLock = new SystemWideSpinLock(handler.GetIntPtrPointerAt(12)); // Consumes 8 bytes

            _totalBytesWritten = new LogBufferValue64(handler, 20); // Consumes 8 bytes + 4 bytes padding
            _writerThreadCount = new LogBufferValue32(handler, 28);
            _writingBytesInProgress = new LogBufferValue32(handler, 32);

            var registerListenerSyncLock = new SystemWideSpinLock(handler.GetIntPtrPointerAt(36));

            _listenerTable = new LogListenerTable(handler, 44, _writerPosition, _totalBytesWritten, _bufferDataStart, registerListenerSyncLock, this);
            // Taken from the handler's reported size, not from _bufferSize.
            _usableBufferSize = handler.BufferSizeInBytes - _bufferDataStart;

            // A zero writer position is treated as uninitialised. If another process has already
            // set it to 272 or more, that position is kept so existing data stays in place.
            if (_writerPosition.Value == 0)
            {
                _writerPosition.SetTo(_bufferDataStart);
            }
        }

        public LogListenerTable Listeners => _listenerTable;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe void Write(LogVerbosity verbosity, string value)
        {
            if (_isDisposed)
            {
                return;
            }

            // Messages below the static threshold are dropped before any encoding work is done.
            if (_staticVerbosity != null && verbosity < _staticVerbosity)
            {
                return;
            }

            var chunkSize = LogDataChunk.CalculateExpectedChunkSize(value.Length);
            // Room for the encoded chunk, the eight 0xFF terminator bytes and four further bytes.
            var terminatedChunkSize = chunkSize + NumberOfTerminationCharacters + 4;

            // Chunks up to 32768 bytes are built on the stack; larger ones use a heap array.
            if (terminatedChunkSize > 32768)
            {
                // This code path is unoptimized and does not operate in support of a round-robin log buffer data structure

                if (terminatedChunkSize > MaxChunkSize)
                {
                    // Split very large payloads into smaller chunks
                    for (int i = 0; i < value.Length; i += 7000000)
                    {
                        Write(verbosity, value.Substring(i, Math.Min(7000000, value.Length - i)));
                    }

                    return;
                }

                var unaliasedBuffer = new byte[terminatedChunkSize];

                // Pinning keeps the array from moving while the raw pointer is in use.
                fixed (byte* pointer = unaliasedBuffer)
                {
                    writeToLogUsingBuffer(verbosity, value, chunkSize, terminatedChunkSize, pointer);
                }
            }
            else
            {
                var stackBuffer = stackalloc byte[terminatedChunkSize];
                writeToLogUsingBuffer(verbosity, value, chunkSize, terminatedChunkSize, stackBuffer);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void writeDataToSharedMemory(UnsafeBufferHandler dataToCopy, int terminatedChunkSize)
        {
            var remainingToWrite = terminatedChunkSize;

            // Each pass writes up to the physical end of the buffer. For example, with _bufferSize
            // 1000, the writer at 900 and 250 bytes to write, 100 bytes go first, the position
            // wraps to 272, and the next pass writes 150.
            for (var writeHead = 0; writeHead < terminatedChunkSize; )
            {
                var canWriteInOneGo = Math.Min(remainingToWrite, _bufferSize - _writerPosition.Value);

                writeDataSectionToSharedMemory(dataToCopy, writeHead, canWriteInOneGo);
                remainingToWrite -= canWriteInOneGo;
                writeHead += canWriteInOneGo;

                // Waking listeners after each section lets them drain data before the next section
                // waits for room.
                foreach (var listener in _listenerTable)
                {
                    if (listener.TableEntry.IsWaiting)
                    {
                        // ReSharper disable once PossibleNullReferenceException
                        listener.DataAvailableEvent.Set();
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void writeDataSectionToSharedMemory(UnsafeBufferHandler dataToCopy, int start, int length)
        {
            var tryCount = 0;
            // Blocks until every listener can accept this many bytes without being overrun.
            while (!checkListenersAreReadyForMoreData(ref tryCount, length))
            {
                Thread.Sleep(1);
                Interlocked.Increment(ref _listenerContentionCounter);
            }

            _sharedMemory.Handler.WriteBytes(_writerPosition.Value, dataToCopy, start, length);
            // The barrier makes the copied bytes visible before the advanced position, so a reader
            // never sees a position ahead of its data.
            LockHelper.MemoryBarrier();
            _writerPosition.IncrementBy(length);
            _totalBytesWritten.IncrementBy((ulong)length);

            var bufferEndPosition = _bufferSize;
            // When the end is reached the position wraps to the start of the data area, never to
            // offset 0.
            if (_writerPosition.Value >= bufferEndPosition)
            {
                _writerPosition.SetTo(_bufferDataStart);
            }
        }

        /// <summary>
        /// Returns false at the first listener that lacks room; tryCount counts such failures
        /// across calls, not per listener.
        /// </summary>
        private bool checkListenersAreReadyForMoreData(ref int tryCount, int dataSize)
        {
            foreach (var listener in _listenerTable)
            {
                if (!listener.CheckDataCanBeSafelyWritten(dataSize))
                {
                    tryCount++;
                    // After 2000 failed checks (at least about 2 seconds given the 1 ms sleeps),
                    // the blocking listener's process is checked for existence.
                    if (tryCount >= 2000)
                    {
                        tryCount = 0;
                        if (!listener.CheckUnderlyingProcessExists())
                        {
                            // A listener whose process has gone is removed so that it no longer
                            // blocks writers; false still makes the caller check again.
                            _listenerTable.UnregisterListener(listener);
                            return false;
                        }
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Under the write lock, clears the writer count and rewinds the writer position by the
        /// bytes that were being written, discarding that unfinished data.
        /// </summary>
        private void handleDeadWriter()
        {
            _writeSyncLock.DoWithLock(() =>
            {
                _writerThreadCount.SetTo(0);
                _writerPosition.SetTo(_writerPosition.Value - _writingBytesInProgress.Value);
                _writingBytesInProgress.SetTo(0);
            });
        }

        /// <summary>
        /// Moves a listener to the current writer position so it skips all existing data, retrying
        /// until no write is in progress.
        /// </summary>
        public void ResetListenerPosition(LogListenerTableEntry tableEntry)
        {
            var keepTrying = true;
            while (keepTrying)
            {
                if (_writingBytesInProgress.Value == 0)
                {
                    _logLock.DoWithLock(() =>
                    {
                        // Checked again under the lock because a write may have started after the
                        // check outside it.
                        if (_writingBytesInProgress.Value > 0)
                        {
                            return;
                        }

                        tableEntry.ReaderPositionInBuffer = _writerPosition.Value;
                        tableEntry.TotalBytesRead = _totalBytesWritten.Value;
                        keepTrying = false;

                        return;
                    });
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RegisterListener(ISharedMemoryLogListener listener)
        {
            _listenerTable.RegisterListener(listener);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UnregisterListener(ISharedMemoryLogListener listener)
        {
            _listenerTable.UnregisterListener(listener);
        }

        /// <summary>
        /// Scans forward from currentPosition, wrapping at the buffer end, and returns the offset
        /// of the first byte after exactly eight 0xFF bytes, or -1 on reaching the writer position.
        /// </summary>
        private int findNextLogStartPosition(int currentPosition)
        {
            var terminationCounter = 0;
            var handle = _sharedMemory.Handler;
            unsafe
            {
                var writeHeadPosition = handle.GetPointerAt(_writerPosition.Value);
                var byteReadPosition = handle.GetPointerAt(currentPosition);
                var bufferEndPosition = handle.GetPointerAt(_sharedMemory.Handler.BufferSizeInBytes);

                do
                {
                    if (*byteReadPosition == ChunkTerminatorCharacter)
                    {
                        terminationCounter++;
                    }
                    else
                    {
                        // A run of more or fewer than eight terminator bytes resets the count and
                        // does not mark a chunk start.
                        if (terminationCounter == NumberOfTerminationCharacters)
                        {
                            return (int)(byteReadPosition - handle.BufferBase);
                        }

                        terminationCounter = 0;
                    }

                    byteReadPosition++;

                    // The writer position is checked only after one step, so a scan starting there
                    // walks the whole ring back around to it.
                    if (byteReadPosition == writeHeadPosition)
                    {
                        break;
                    }

                    if (byteReadPosition >= bufferEndPosition)
                    {
                        byteReadPosition = handle.GetPointerAt(_bufferDataStart);
                    }
                }
                while (byteReadPosition != writeHeadPosition);

                return -1;
            }
        }

        public string GetLogContentionCounter() => $"LogLock: {_logLock.GetContentionCounter()} / WriteLock: {_writeSyncLock.GetContentionCounter()} / Listener: {_listenerContentionCounter}";

        /// <summary>
        /// Rebuilds the log text by walking chunks under the log lock, starting at the writer
        /// position, which in a wrapped ring is the oldest data.
        /// </summary>
        public string DumpLogToText()
        {
            var result = new System.Text.StringBuilder(_bufferSize);
            var chunkBuffer = new ScalableUnsafeBuffer(1024);

            _logLock.DoWithLock(() =>
            {
                var currentPosition = _writerPosition.Value;

                while (true)
                {
                    var chunkStart = findNextLogStartPosition(currentPosition);

                    if (chunkStart < 0)
                    {
                        break;
                    }

                    var nextChunkStart = findNextLogStartPosition(chunkStart);

                    // Stops when the only chunk start found is the one just found again.
                    if (nextChunkStart == chunkStart)
                    {
                        break;
                    }

                    // The last chunk before the writer has no following start, so it runs up to
                    // the writer position.
                    if (nextChunkStart < 0)
                    {
                        nextChunkStart = _writerPosition.Value;
                    }

                    // For a chunk that wraps: with BufferSizeInBytes 1272, chunkStart 1200 and
                    // nextChunkStart 300, the length is 1272 - 1200 + 300 - 272 = 100 bytes, that
                    // is 72 before the end and 28 after the data start.
                    var chunkLength = nextChunkStart > chunkStart ? nextChunkStart - chunkStart : _sharedMemory.Handler.BufferSizeInBytes - chunkStart + nextChunkStart - _bufferDataStart;

                    chunkBuffer.EnsureHasSize(chunkLength);

                    var readHead = chunkStart;
                    var writeHead = 0;

                    // Copies byte by byte, wrapping at _bufferSize, so the copy holds the chunk
                    // and its trailing terminators in order.
                    while (readHead != nextChunkStart)
                    {
                        chunkBuffer.Handler.WriteByte(writeHead, _sharedMemory.Handler.ReadByte(readHead));
                        writeHead++;
                        readHead++;

                        if (readHead >= _bufferSize)
                        {
                            readHead = _bufferDataStart;
                        }
                    }

                    var chunk = new LogDataChunk(chunkBuffer.Handler, 4);

                    result.Append(chunk.ToString());

                    // The next search starts from this chunk, so its end is found as the following
                    // chunk's start.
                    currentPosition = chunkStart;
                }
            });

            return result.ToString();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set before disposing, so Write calls from now on return without touching shared
            // memory.
            _isDisposed = true;
            // Taken under the log lock so disposal does not interleave with a dump or a listener
            // reset.
            _logLock.DoWithLock(() => _listenerTable.Dispose());
        }
    }
}
