/*
 * Sending half of the shared-memory channel that IpcReader consumes. Initialise creates a mapping
 * of IpcReader.IpcTotalBufferSize bytes, opens the shared events and sets the reader-init event so
 * the peer can open the map. Write sends data in blocks: it waits for all-data-read (created set,
 * so the first block goes straight out), fills the view with a length header and up to
 * IpcUsableBufferSize payload bytes, then clears all-data-read and raises data-available. Dispose
 * signals connection-closed and defers unmapping while a Write is running, using the same
 * lock-and-flag scheme as the reader.
 */
namespace nCrunch.TaskRunner.Ipc.Fast
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using nCrunch.Common.Buffering;

    public unsafe partial class IpcWriter : IDisposable
    {
        private IntPtr _file;
        private IntPtr _view;
        private IpcEvent _dataAvailableSyncEvent;
        private IpcEvent _allDataReadSyncEvent;
        private IpcEvent _initWaitHandle;
        private IpcEvent _connectionClosedEvent;
        private WaitHandle[] _waitHandles;
        private volatile bool _writerIsActive;
        private volatile bool _isDisposed;

        private string _mapName;

        private readonly object _disposeLockHandle = new object();

        public IpcWriter(string mapName)
        {
            _mapName = mapName;
        }

        public void Initialise()
        {
            // A handle of -1 backs the mapping with the system paging file rather than a file on
            // disk.
            _file = Win32.CreateFileMapping(new IntPtr(-1), null, Win32.PAGE_READWRITE, 0, IpcReader.IpcTotalBufferSize, _mapName);

            var errorCode = Marshal.GetLastWin32Error();
            if (isInvalid(_file) && errorCode != 0)
                throw new Exception("CreateFileMapping error: " + errorCode);

            _view = Win32.MapViewOfFile(_file, Win32.FILE_MAP_WRITE, 0, 0, UIntPtr.Zero);

            errorCode = Marshal.GetLastWin32Error();
            if (isInvalid(_view) && errorCode != 0)
                throw new Exception("MapViewOfFile error: " + errorCode);

            _dataAvailableSyncEvent = IpcSynchronisation.GetDataAvailableWaitHandle(_mapName);
            _allDataReadSyncEvent = IpcSynchronisation.GetAllDataReadWaitHandle(_mapName);
            _connectionClosedEvent = IpcSynchronisation.GetConnectionClosedWaitHandle(_mapName);
            _waitHandles = new WaitHandle[] { _allDataReadSyncEvent, _connectionClosedEvent };

            _initWaitHandle = IpcSynchronisation.GetReaderInitWaitHandle(_mapName);
            // Releases the peer's reader, which is blocked in IpcReader.Initialise until the map
            // exists.
            _initWaitHandle.Set();
        }

        public void Write(byte[] data, int offset, int count)
        {
            fixed (byte* sourcePtr = data)
            {
                Write(sourcePtr + offset, count);
            }
        }

        public void Write(byte[] data)
        {
            fixed (byte* sourcePtr = data)
            {
                Write(data, 0, data.Length);
            }
        }

        public void Write(byte* source, int count)
        {
            lock (_disposeLockHandle)
            {
                if (_isDisposed)
                    throw new IpcConnectionClosedException();
                // Marks the write as active so Dispose leaves cleanup to the finally block.
                _writerIsActive = true;
            }

            var offset = 0;
            try
            {
                while (count > 0)
                {
                    int resultIndex;
                    try
                    {
                        resultIndex = IpcEvent.WaitAny(_waitHandles);
                    }
                    catch (ObjectDisposedException)
                    {
                        throw new IpcConnectionClosedException();
                    }

                    // Connection-closed has been set, by Dispose or by the peer, so the write
                    // stops.
                    if (_waitHandles[resultIndex] == _connectionClosedEvent)
                        throw new IpcConnectionClosedException();
                    
                    fillBufferUntilFull(source, ref offset, ref count);
                   
                    // Until the reader sets all-data-read after consuming this block, the next
                    // loop pass waits and cannot overwrite the view.
                    _allDataReadSyncEvent.Reset();
                    _dataAvailableSyncEvent.Set();
                }
            }
            finally
            {
                lock (_disposeLockHandle)
                {
                    _writerIsActive = false;
                    if (_isDisposed)
                        cleanup();
                }
            }
        }

        private void fillBufferUntilFull(byte* source, ref int offset, ref int count)
        {
            var dest = (byte*) _view;
            // For example, a count of 120000 goes out as blocks of 49996, 49996 and 20008 over
            // three passes of the loop in Write.
            var bytesToCopy = Math.Min(count, IpcReader.IpcUsableBufferSize);

            *(int*)dest = bytesToCopy;
            dest = dest + sizeof (int);

            BufferHelper.CopyMemory(source + offset, dest, bytesToCopy);
            // offset and count are passed by ref so the caller's loop resumes where this block
            // stopped.
            offset += bytesToCopy;
            count -= bytesToCopy;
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
                _connectionClosedEvent.Set();

                if (!_writerIsActive)
                    cleanup();
            }
        }
    }
}
