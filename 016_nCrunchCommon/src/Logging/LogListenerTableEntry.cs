/*
 * Gives typed access to one 22-byte reader record in shared memory. The fields are the id at +0,
 * the buffer position at +4, the process id at +8, a 64-bit bytes-read counter at +12, and the
 * waiting and active-thread flags at +20 and +21. The struct holds only a handler and an offset,
 * so every copy reads and writes the same shared bytes. A ReaderId of zero means the slot is free.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
	public struct LogListenerTableEntry
	{
		public const int EntrySize = 22;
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

		public void IncrementBytesRead(int bytesRead)
		{
			// Uses the handler's interlocked add, so the total stays consistent for other
			// processes that read it to work out free space.
			_sharedMemoryHandler.InterlockedIncrementUInt64(_offset + 12, (ulong)bytesRead);
		}

		public bool IsWaiting
		{
			get { return _sharedMemoryHandler.ReadByte(_offset + 20) != 0; }
			set { _sharedMemoryHandler.WriteByte(_offset + 20, (byte)(value ? 1 : 0)); }
		}

		public bool HasActiveThread
		{
			get { return _sharedMemoryHandler.ReadByte(_offset + 21) != 0; }
			set { _sharedMemoryHandler.WriteByte(_offset + 21, (byte)(value ? 1 : 0)); }
		}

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
