/*
 * Gives typed access to one listener's 22-byte record in shared memory; the struct holds only a
 * buffer handler and an offset, so every copy reads and writes the same bytes. The layout is
 * reader id at +0, read position at +4, owning process id at +8, total bytes read at +12 (8
 * bytes), waiting flag at +20 and active-thread flag at +21.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
    public struct LogListenerTableEntry
    {
        public const int EntrySize = 4 + 4 + 4 + 8 + 1 + 1;

        private readonly UnsafeBufferHandler _sharedMemoryHandler;
        private readonly int _offset;

        public LogListenerTableEntry(UnsafeBufferHandler sharedMemoryHandler, int offset)
        {
            _sharedMemoryHandler = sharedMemoryHandler;
            _offset = offset;
        }

        public int Offset
        {
            get { return _offset; }
        }

        public UnsafeBufferHandler SharedMemoryHandler
        {
            get { return _sharedMemoryHandler; }
        }

        public int ReaderId
        {
            get { return _sharedMemoryHandler.ReadInt32(_offset); }
            set { _sharedMemoryHandler.WriteInt32(_offset, value); }
        }

        public int ReaderPositionInBuffer
        {
            get { return _sharedMemoryHandler.ReadInt32(_offset + 4); }
            set { _sharedMemoryHandler.WriteInt32(_offset + 4, value); }
        }

        public int ReaderProcessId
        {
            get { return _sharedMemoryHandler.ReadInt32(_offset + 8); }
            set { _sharedMemoryHandler.WriteInt32(_offset + 8, value); }
        }

        public ulong TotalBytesRead
        {
            get { return _sharedMemoryHandler.ReadUInt64(_offset + 12); }
            set { _sharedMemoryHandler.WriteUInt64(_offset + 12, value); }
        }

        /// <summary>
        /// Uses an interlocked add because this total is read concurrently, for example by
        /// GetLowestTotalBytesRead and CheckDataCanBeSafelyWritten.
        /// </summary>
        public void IncrementBytesRead(int bytesRead)
        {
            _sharedMemoryHandler.InterlockedIncrementUInt64(_offset + 12, (ulong)bytesRead);
        }

        public bool IsWaiting
        {
            get { return _sharedMemoryHandler.ReadByte(_offset + 20) != 0; }
            set { _sharedMemoryHandler.WriteByte(_offset + 20, (byte) (value ? 1 : 0)); }
        }

        public bool HasActiveThread
        {
            get { return _sharedMemoryHandler.ReadByte(_offset + 21) != 0; }
            set { _sharedMemoryHandler.WriteByte(_offset + 21, (byte)(value ? 1 : 0)); }
        }

        /// <summary>
        /// A zero reader id is what marks a slot unused. Deactivate writes that zero and leaves the
        /// other fields holding their old values.
        /// </summary>
        public bool IsActive
        {
            get { return ReaderId != 0; }
        }

        public void Deactivate()
        {
            ReaderId = 0;
        }
    }
}
