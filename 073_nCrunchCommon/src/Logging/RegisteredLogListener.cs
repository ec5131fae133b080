/*
 * Runs one listener's reader over the shared-memory ring buffer, keeping its read position and
 * byte count in its LogListenerTableEntry. The background thread reads length-prefixed chunks and
 * passes chunks that lie contiguously in shared memory straight to the listener. Chunks that wrap
 * past the buffer end are first copied into a private input buffer. When it has caught up, the
 * thread marks itself waiting and blocks on a named per-reader event or the disposed event. For a
 * listener owned by another process, the object only watches that process and reports its exit
 * through OnOwnerProcessTerminated.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common.Buffering;
using nCrunch.Common.Threading;

namespace nCrunch.Common.Logging
{
    public class RegisteredLogListener
    {
        private volatile bool _exitFlag;
        private LogListenerTableEntry _tableEntry;
        private LogBufferValue32 _writerPosition;
        private LogBufferValue64 _totalBytesWritten;
        private readonly int _bufferDataStart;
        private readonly ScalableUnsafeBuffer _inputBuffer;
        private readonly ProcessWatcher _processHandle;
        private readonly ManualResetEvent _disposedEvent;
        private readonly ManualResetEvent _backgroundThreadCompletedEvent;
        private readonly SharedMemoryLogBuffer _logBuffer;

        public RegisteredLogListener(ISharedMemoryLogListener listener, LogListenerTableEntry tableEntry, LogBufferValue32 writerPosition, LogBufferValue64 totalBytesWritten, int bufferDataStart, SharedMemoryLogBuffer logBuffer) :
            this(tableEntry, writerPosition, totalBytesWritten, bufferDataStart, logBuffer)
        {
            Listener = listener;
        }

        public RegisteredLogListener(LogListenerTableEntry tableEntry, LogBufferValue32 writerPosition, LogBufferValue64 totalBytesWritten, int bufferDataStart, SharedMemoryLogBuffer logBuffer)
        {
            // Starts signalled because no thread runs yet, so Stop on a listener that never
            // started does not wait forever.
            _backgroundThreadCompletedEvent = new ManualResetEvent(true);
            _disposedEvent = new ManualResetEvent(false);
            _bufferDataStart = bufferDataStart;
            // Space for chunk data; for example, a 4096-byte buffer with data starting at 64
            // leaves 4032.
            _usableBufferSize = tableEntry.SharedMemoryHandler.BufferSizeInBytes - _bufferDataStart;
            _tableEntry = tableEntry;
            _writerPosition = writerPosition;
            _totalBytesWritten = totalBytesWritten;
            _logBuffer = logBuffer;

            OnOwnerProcessTerminated = x => { };
            // The name is derived from the reader id, so any process can open the same event for
            // this reader.
            DataAvailableEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LogBufferSyncHelper.GetListenerDataAvailableEventName(tableEntry.ReaderId));

            // Only a listener owned by another process gets a watcher; for local listeners
            // _processHandle stays null.
            if (_tableEntry.ReaderProcessId != Process.GetCurrentProcess().Id)
            {
                _processHandle = new ProcessWatcher(_tableEntry.ReaderProcessId, () =>
                {
                    OnOwnerProcessTerminated?.Invoke(this);
                });
            }

            _inputBuffer = new ScalableUnsafeBuffer(1024);
            // WaitAny returns the index of the handle that fired, so 0 means data arrived and 1
            // means Stop was called.
            _handlesToWaitOn = new[] {DataAvailableEvent, _disposedEvent};
        }

        public ISharedMemoryLogListener Listener { get; private set; }

        public LogListenerTableEntry TableEntry
        {
            get { return _tableEntry; }
        }

        public EventWaitHandle DataAvailableEvent { get; private set; }
        public Action<RegisteredLogListener> OnOwnerProcessTerminated { get; set; }

        public void StartListening()
        {
            // Reset before the thread starts, so a Stop issued right afterwards waits for this
            // thread.
            _backgroundThreadCompletedEvent.Reset();
            new Thread(backgroundListenerLoop) { Name = "NCrunchLogListener", IsBackground = true }.Start();
        }

        /// <summary>
        /// Unread bytes plus the new data must fit in the usable area. For example, 1000 written,
        /// 600 read and 200 new gives 600, which fits in 4032.
        /// </summary>
        public bool CheckDataCanBeSafelyWritten(int dataSize)
        {
            return (int)(_totalBytesWritten.Value - _tableEntry.TotalBytesRead) + dataSize <= _usableBufferSize;
        }

        public bool CheckUnderlyingProcessExists()
        {
            return ProcessHelper.CheckProcessExists(_tableEntry.ReaderProcessId);
        }

        /// <summary>
        /// Limits a read to the bytes before the physical end of the buffer. For example, 100
        /// unread bytes with the reader at 4050 of 4096 gives min(100, 46) = 46, and the next pass
        /// wraps to the data start.
        /// </summary>
        private int getBytesWaitingInSharedMemoryBuffer()
        {
            var bytesLeftToRead = (int)(_totalBytesWritten.Value - _tableEntry.TotalBytesRead);
            var bytesLeftInSharedMemory = _tableEntry.SharedMemoryHandler.BufferSizeInBytes - _tableEntry.ReaderPositionInBuffer;
            return Math.Min(bytesLeftToRead, bytesLeftInSharedMemory);
        }

        private readonly int _usableBufferSize;

        /// <summary>
        /// The copy and the position updates are fenced before TotalBytesRead grows. Code that
        /// judges free space from that total, such as CheckDataCanBeSafelyWritten, therefore never
        /// sees bytes counted as read before they are copied.
        /// </summary>
        private void transferChunkDataToInputBuffer(int bytesToTransfer)
        {
            _inputBuffer.Handler.WriteBytes(_inputBufferPosition, _tableEntry.SharedMemoryHandler, _tableEntry.ReaderPositionInBuffer, bytesToTransfer);
            LockHelper.MemoryBarrier();
            _tableEntry.ReaderPositionInBuffer += bytesToTransfer;
            _inputBufferPosition += bytesToTransfer;
            LockHelper.MemoryBarrier();
            _tableEntry.IncrementBytesRead(bytesToTransfer);
        }

        /// <summary>
        /// Write offset into _inputBuffer for the chunk being assembled, reset to 0 once that chunk
        /// is reported.
        /// </summary>
        private int _inputBufferPosition;

        private void readChunksUntilDisposed()
        {
            _inputBufferPosition = 0;
            _tableEntry.IsWaiting = false;

            // currentChunkSizeRemaining is the payload length of the current chunk, and 0 means
            // the next four bytes are a header. chunkTotalSize is the payload still to copy into
            // _inputBuffer, and 0 means no chunk is being assembled.
            int currentChunkSizeRemaining = 0;
            int chunkTotalSize = 0;
            do
            {
                if (_tableEntry.TotalBytesRead >= _totalBytesWritten.Value)
                {
                    // Polls once more after a short sleep before paying for a blocking wait.
                    Thread.Sleep(20);

                    LockHelper.MemoryBarrier();
                    if (_tableEntry.TotalBytesRead >= _totalBytesWritten.Value)
                    {
                        LockHelper.MemoryBarrier();
                        // Sets the waiting flag and then checks again. Data that arrived between
                        // the check above and the flag being set is caught here instead of waiting
                        // for a signal.
                        _tableEntry.IsWaiting = true;
                        LockHelper.MemoryBarrier();

                        // ReSharper disable once InvertIf
                        if (_tableEntry.TotalBytesRead < _totalBytesWritten.Value)
                        {
                            _tableEntry.IsWaiting = false;
                        }
                        else if (WaitHandle.WaitAny(_handlesToWaitOn) > 0)
                        {
                            break;
                        }
                        else
                        {
                            LockHelper.MemoryBarrier();
                            _tableEntry.IsWaiting = false;
                        }
                    }
                }
                else
                {
                    LockHelper.MemoryBarrier();

                    // A position at or past the end wraps to _bufferDataStart, where chunk data
                    // begins, and not to 0.
                    if (_tableEntry.ReaderPositionInBuffer >= _tableEntry.SharedMemoryHandler.BufferSizeInBytes)
                        _tableEntry.ReaderPositionInBuffer = _bufferDataStart;

                    if (currentChunkSizeRemaining == 0)
                    {
                        // A header is four bytes: the top byte must equal 0xFE and the low 24 bits
                        // give the payload length, which must be a multiple of 4. For example,
                        // 0xFE000010 means 16 bytes follow.
                        currentChunkSizeRemaining = _tableEntry.SharedMemoryHandler.ReadInt32(_tableEntry.ReaderPositionInBuffer);
                        if ((currentChunkSizeRemaining & 0xFF000000) != 0xFE000000)
                        {
                            throw new LogChunkCorruptionDetected("Missing chunk integrity check flag (" +
                                                                 currentChunkSizeRemaining + "). Reader position = " +
                                                                 _tableEntry.ReaderPositionInBuffer + ", Writer position = " +
                                                                 _writerPosition.Value + ", Bytes read = " + _tableEntry.TotalBytesRead +
                                                                 ", Bytes written = " + _totalBytesWritten.Value);
                        }
                        currentChunkSizeRemaining = currentChunkSizeRemaining & 0x00FFFFFF;

                        if (currentChunkSizeRemaining % 4 != 0)
                        {
                            throw new LogChunkCorruptionDetected("Chunk integrity check flag in invalid (" + currentChunkSizeRemaining +
                                                                 "). Reader position = " +
                                                                 _tableEntry.ReaderPositionInBuffer + ", Writer position = " +
                                                                 _writerPosition.Value + ", Bytes read = " + _tableEntry.TotalBytesRead +
                                                                 ", Bytes written = " + _totalBytesWritten.Value);
                        }

                        // The header counts toward TotalBytesRead like payload bytes do.
                        _tableEntry.ReaderPositionInBuffer += 4;
                        LockHelper.MemoryBarrier();
                        _tableEntry.IncrementBytesRead(4);
                    }
                    else
                    {
                        var bytesWaitingToRead = getBytesWaitingInSharedMemoryBuffer();
                        if (chunkTotalSize == 0)
                        {
                            // Fast path: the whole payload is already written and lies before the
                            // buffer end, so the listener reads it in place from shared memory
                            // with no copy.
                            if (currentChunkSizeRemaining <= bytesWaitingToRead)
                            {
                                reportChunk(new LogDataChunk(_tableEntry.SharedMemoryHandler, _tableEntry.ReaderPositionInBuffer));
                                _tableEntry.ReaderPositionInBuffer += currentChunkSizeRemaining;
                                LockHelper.MemoryBarrier();
                                _tableEntry.IncrementBytesRead(currentChunkSizeRemaining);
                                currentChunkSizeRemaining = 0;
                                continue;
                            }

                            // Slow path: the payload is copied piece by piece as it becomes
                            // available, including across the wrap, and is reported from offset 0
                            // of _inputBuffer once complete.
                            _inputBuffer.EnsureHasSize(currentChunkSizeRemaining);
                            chunkTotalSize = currentChunkSizeRemaining;
                        }

                        // For example, a 64-byte chunk with 46 bytes before the buffer end copies
                        // 46 now, and after the wrap the next pass copies the remaining 18.
                        var bytesToTransfer = Math.Min(bytesWaitingToRead, chunkTotalSize);
                        transferChunkDataToInputBuffer(bytesToTransfer);
                        chunkTotalSize -= bytesToTransfer;

                        if (chunkTotalSize == 0)
                        {
                            reportChunk(new LogDataChunk(_inputBuffer.Handler, 0));
                            currentChunkSizeRemaining = 0;
                            _inputBufferPosition = 0;
                        }
                    }
                }
            } while (!_exitFlag);
        }

        /// <summary>
        /// If the listener throws, the exception is written to the console and the read position is
        /// reset through the log buffer instead of ending the thread.
        /// </summary>
        private void reportChunk(LogDataChunk chunk)
        {
            try
            {
                Listener.DataLogged(chunk);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                handleCriticalFailure();
            }
        }

        private void handleCriticalFailure()
        {
            _logBuffer.ResetListenerPosition(_tableEntry);
        }

        /// <summary>
        /// HasActiveThread keeps the slot counted as in use until this thread exits, even after the
        /// entry has been deactivated.
        /// </summary>
        private void backgroundListenerLoop()
        {
            _tableEntry.HasActiveThread = true;

            try
            {
                while (true)
                {
                    try
                    {
                        readChunksUntilDisposed();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        handleCriticalFailure();
                        // A corrupt chunk, or any other exception, resets the position and starts
                        // reading again after a short pause, unless the listener is stopping.
                        if (_exitFlag || _disposedEvent.WaitOne(20))
                            break;
                        continue;
                    }

                    break;
                }
            }
            finally
            {
                // The completion event is set only once the thread is finished, so a concurrent
                // Stop releases the buffers after the last read.
                _tableEntry.HasActiveThread = false;
                _backgroundThreadCompletedEvent.Set();
            }
        }

        public void CleanupProcessWatcher()
        {
            _processHandle?.Dispose();
        }

        /// <summary>
        /// Sets the exit flag and the disposed event so the thread leaves both its read loop and
        /// any WaitAny. It drops the termination callback so a late process exit does not
        /// unregister again. The input buffer and data event are disposed on a separate thread once
        /// the reader thread has finished, so Stop itself does not block.
        /// </summary>
        public void Stop()
        {
            _exitFlag = true;
            _tableEntry.IsWaiting = false;
            OnOwnerProcessTerminated = null;
            _disposedEvent.Set();
            CleanupProcessWatcher();

            new Thread(() =>
            {
                _backgroundThreadCompletedEvent.WaitOne();
                _inputBuffer.Dispose();
                DataAvailableEvent.Dispose();
            }).Start();
        }

        private System.Threading.EventWaitHandle[] _handlesToWaitOn;
    }
}
