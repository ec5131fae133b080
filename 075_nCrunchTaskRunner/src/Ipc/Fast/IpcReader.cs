/*
 * Receiving half of a one-way shared-memory channel whose view holds a 4-byte length followed by
 * up to IpcUsableBufferSize bytes of payload, filled by an IpcWriter on the same map name.
 * Initialise waits for the writer's init event, then opens and maps the view. Read waits for the
 * data-available event and copies from the current block across as many blocks as needed. When a
 * block is emptied it is handed back by resetting data-available and setting all-data-read.
 * Dispose and Read coordinate through _disposeLockHandle and _readerIsActive so the view is
 * unmapped only once no read is running.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using nCrunch.Common.Buffering;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public unsafe partial class IpcReader : IDisposable
    {
        public const int IpcTotalBufferSize = 50000;
        /// <summary>
        /// 50000 minus the 4-byte length header, so each block carries at most 49996 payload bytes.
        /// </summary>
        public const int IpcUsableBufferSize = IpcTotalBufferSize - sizeof (int);

        private IntPtr _file;
        private IntPtr _view;
        private IpcEvent _dataAvailableSyncEvent;
        private IpcEvent _allDataReadSyncEvent;
        private IpcEvent _readerInitWaitHandle;
        private IpcEvent _connectionClosedEvent;
        private WaitHandle[] _waitHandles;
        /// <summary>
        /// Bytes of the current block not yet copied out; zero means the next wake must read a new
        /// length header.
        /// </summary>
        private int _bytesLeftInBuffer;
        /// <summary>
        /// Position in the mapped view of the next unread payload byte.
        /// </summary>
        private byte* _bufferItor;
        private volatile bool _readerIsActive;
        private volatile bool _isDisposed;

        private string _mapName;

        private readonly object _disposeLockHandle = new object();

        public IpcReader(string mapName)
        {
            _mapName = mapName;
            _readerInitWaitHandle = IpcSynchronisation.GetReaderInitWaitHandle(mapName);
            _connectionClosedEvent = IpcSynchronisation.GetConnectionClosedWaitHandle(_mapName);
        }

        public void Initialise()
        {
            Initialise(-1);
        }

        public void Initialise(int timeoutInMilliseconds)
        {
            Initialise(timeoutInMilliseconds, null);
        }

        public void Initialise(int timeoutInMilliseconds, WaitHandle cancellationWaitHandle)
        {
            if (timeoutInMilliseconds < -1)
                throw new ArgumentOutOfRangeException("timeoutInMilliseconds");

            // When a cancellation handle is given it comes first, so index 0 means cancellation; a
            // timeout of -1 waits forever.
            var waitResult = IpcEvent.WaitAny(cancellationWaitHandle == null ?
                new[] { _readerInitWaitHandle } :
                new[] { cancellationWaitHandle, _readerInitWaitHandle }, timeoutInMilliseconds);

            if (waitResult == WaitHandle.WaitTimeout)
                throw new TimeoutException("Timed out waiting for IPC endpoint " + _mapName);

            if (cancellationWaitHandle != null && waitResult == 0)
                throw new IpcConnectionClosedException();
            
            lock (_disposeLockHandle)
            {
                // Checked again under the lock because Dispose or cancellation may have happened
                // after the wait returned; Dispose sets the init event itself to release this
                // wait.
                if (_isDisposed || (cancellationWaitHandle != null && cancellationWaitHandle.WaitOne(0)))
                    throw new IpcConnectionClosedException();

                _file = Win32.OpenFileMapping(Win32.FILE_MAP_READ, false, _mapName);

                var errorCode = Marshal.GetLastWin32Error();
                // A failure is reported only when the handle is invalid and a Win32 error code is
                // set.
                if (isInvalid(_file) && errorCode != 0)
                    throw new Exception("OpenFileMapping error: " + errorCode);

                _view = Win32.MapViewOfFile(_file, Win32.FILE_MAP_READ, 0, 0, UIntPtr.Zero);

                errorCode = Marshal.GetLastWin32Error();
                if (isInvalid(_view) && errorCode != 0)
                    throw new Exception("MapViewOfFile error: " + errorCode);

                _dataAvailableSyncEvent = IpcSynchronisation.GetDataAvailableWaitHandle(_mapName);
                _allDataReadSyncEvent = IpcSynchronisation.GetAllDataReadWaitHandle(_mapName);
                _waitHandles = new WaitHandle[] { _dataAvailableSyncEvent, _connectionClosedEvent };
                Win32.DeleteSharedFiles(_mapName);
            }
        }

        public byte[] Read(int bytesToRead)
        {
            var data = new byte[bytesToRead];
            Read(data, 0, bytesToRead);
            return data;
        }

        public void Read(byte[] dest, int destOffset, int count)
        {
            fixed (byte* destPtr = dest)
            {
                Read(destPtr + destOffset, count);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public void Read(byte* dest, int count)
        {
            lock (_disposeLockHandle)
            {
                if (_isDisposed)
                    throw new IpcConnectionClosedException();
                // Marks a read in progress so a concurrent Dispose leaves unmapping the view to
                // the finally block below.
                _readerIsActive = true;
            }

            try
            {
                while (count > 0)
                {
                    int resultIndex;

                    try
                    {
                        // The returned index selects from _waitHandles: data available or
                        // connection closed.
                        resultIndex = IpcEvent.WaitAny(_waitHandles);
                    }
                    catch(ObjectDisposedException)
                    {
                        throw new IpcConnectionClosedException();
                    }
                    
                    if (_waitHandles[resultIndex] == _connectionClosedEvent)
                        throw new IpcConnectionClosedException();

                    // Starting a fresh block: read its length header. A 60000-byte message, for
                    // example, arrives as a 49996-byte block and then a 10004-byte block.
                    if (_bytesLeftInBuffer == 0)
                    {
                        _bufferItor = (byte*) _view;
                        var blockLength = *((int*) _bufferItor);
                        if (blockLength < 0 || blockLength > IpcUsableBufferSize)
                            throw new Exception("Invalid IPC block length: " + blockLength);
                        _bytesLeftInBuffer = blockLength;
                        _bufferItor = _bufferItor + sizeof (int);
                    }

                    // Takes the smaller of what the caller still needs and what the block still
                    // holds, so one block can serve several Read calls or one call can span
                    // several blocks.
                    var bytesToCopy = Math.Min(count, _bytesLeftInBuffer);

                    BufferHelper.CopyMemory(_bufferItor, dest, bytesToCopy);

                    dest = dest + bytesToCopy;
                    _bufferItor = _bufferItor + bytesToCopy;
                    count -= bytesToCopy;
                    _bytesLeftInBuffer -= bytesToCopy;

                    // Data-available is reset before all-data-read is set; in the other order the
                    // writer could refill and signal before the reset, and that signal would be
                    // lost.
                    if (_bytesLeftInBuffer == 0)
                    {
                        _dataAvailableSyncEvent.Reset();
                        _allDataReadSyncEvent.Set();
                    }
                }
            }
            finally
            {
                lock (_disposeLockHandle)
                {
                    _readerIsActive = false;
                    // Dispose skipped cleanup because this read was active, so it is done here.
                    if (_isDisposed) cleanup();
                }
            }
        }

        private void cleanup()
        {
            Win32.UnmapViewOfFile(_view);
            Win32.CloseHandle(_file);
        }

        public void Dispose()
        {
            lock (_disposeLockHandle)
            {
                _isDisposed = true;
                // Setting the init and closed events releases any thread blocked in Initialise or
                // Read so it can throw IpcConnectionClosedException.
                _readerInitWaitHandle.Set();
                _connectionClosedEvent.Set();

                if (!_readerIsActive)
                    cleanup();
            }
        }
    }
}
