/*
 * Runs one reader of the shared-memory log ring buffer on a background thread. Each chunk starts
 * with a 4-byte header: the top byte is an integrity marker and the low 24 bits give a length that
 * is a multiple of 4. The chunk goes to Listener.DataLogged, in place when it lies wholly before
 * the wrap point, otherwise after assembly in a local buffer. Progress is published in the shared
 * table entry so the writer can judge free space. Readers owned by another process carry a
 * ProcessWatcher that fires OnOwnerProcessTerminated.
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

		private int _inputBufferPosition;
		private readonly int _usableBufferSize;

		private EventWaitHandle[] _handlesToWaitOn;

		public RegisteredLogListener(ISharedMemoryLogListener listener, LogListenerTableEntry tableEntry, LogBufferValue32 writerPosition, LogBufferValue64 totalBytesWritten, int bufferDataStart, SharedMemoryLogBuffer logBuffer)
			: this(tableEntry, writerPosition, totalBytesWritten, bufferDataStart, logBuffer)
		{
			Listener = listener;
		}

		public RegisteredLogListener(LogListenerTableEntry tableEntry, LogBufferValue32 writerPosition, LogBufferValue64 totalBytesWritten, int bufferDataStart, SharedMemoryLogBuffer logBuffer)
		{
			// Starts signalled, so Stop on a listener whose thread never started can still release
			// its resources.
			_backgroundThreadCompletedEvent = new ManualResetEvent(true);
			_disposedEvent = new ManualResetEvent(false);

			_bufferDataStart = bufferDataStart;
			_usableBufferSize = tableEntry.SharedMemoryHandler.BufferSizeInBytes - _bufferDataStart;

			_tableEntry = tableEntry;
			_writerPosition = writerPosition;
			_totalBytesWritten = totalBytesWritten;
			_logBuffer = logBuffer;

			OnOwnerProcessTerminated = x => { };
			// Named after ReaderId, so another process can open the same event to signal this
			// reader.
			DataAvailableEvent = new EventWaitHandle(false, EventResetMode.AutoReset, LogBufferSyncHelper.GetListenerDataAvailableEventName(tableEntry.ReaderId));
			if (_tableEntry.ReaderProcessId != Process.GetCurrentProcess().Id)
				_processHandle = new ProcessWatcher(_tableEntry.ReaderProcessId, () => OnOwnerProcessTerminated?.Invoke(this));
			_inputBuffer = new ScalableUnsafeBuffer(1024);

			_handlesToWaitOn = new[] { DataAvailableEvent, _disposedEvent };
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
			_backgroundThreadCompletedEvent.Reset();
			new Thread(backgroundListenerLoop) { Name = "NCrunchLogListener", IsBackground = true }.Start();
		}

		public bool CheckDataCanBeSafelyWritten(int dataSize)
		{
			// Unread bytes plus the new data must fit in the ring; e.g. usable 4096, written 5000
			// and read 2000 leave 3000 unread, so 1096 bytes fit and 1097 do not.
			return (int)(_totalBytesWritten.Value - _tableEntry.TotalBytesRead) + dataSize <= _usableBufferSize;
		}

		public bool CheckUnderlyingProcessExists()
		{
			return ProcessHelper.CheckProcessExists(_tableEntry.ReaderProcessId);
		}

		/// <summary>
		/// E.g. 300 bytes unread with only 100 before the buffer end gives 100; the rest is read
		/// after the position wraps.
		/// </summary>
		private int getBytesWaitingInSharedMemoryBuffer()
		{
			// Exepected bytes waiting
			var totalBytesBehind = (int)(_totalBytesWritten.Value - _tableEntry.TotalBytesRead);

			// How many bytes there is left in the shared buffer before the wrap around
			var untilBufferWrapAround = _tableEntry.SharedMemoryHandler.BufferSizeInBytes - _tableEntry.ReaderPositionInBuffer;

			// Coerce down to whichever of the above is smaller
			// Data must be read linearly as large data sets will be broken up into many small chunks
			return Math.Min(totalBytesBehind, untilBufferWrapAround);
		}

		private void transferChunkDataToInputBuffer(int bytesToTransfer)
		{
			// The copy finishes before the position and the bytes-read counter move, with barriers
			// between, so the writer never sees space freed that is still being copied.
			_inputBuffer.Handler.WriteBytes(_inputBufferPosition, _tableEntry.SharedMemoryHandler, _tableEntry.ReaderPositionInBuffer, bytesToTransfer);
			LockHelper.MemoryBarrier();

			_tableEntry.ReaderPositionInBuffer += bytesToTransfer;
			_inputBufferPosition += bytesToTransfer;

			LockHelper.MemoryBarrier();
			_tableEntry.IncrementBytesRead(bytesToTransfer);
		}

		private void readChunksUntilDisposed()
		{
			_inputBufferPosition = 0;
			_tableEntry.IsWaiting = false;

			var chunkDataLeft = 0;
			var remainingChunkBytes = 0;

			do
			{
				if (_tableEntry.TotalBytesRead >= _totalBytesWritten.Value)
				{
					// Wait on the shared memory event to notify us of new data
					// Also wait on the dispose event so we can exit quickly
					Thread.Sleep(20);
					LockHelper.MemoryBarrier();
					// After a short sleep the counters are checked again, then IsWaiting is
					// published and they are checked once more, so data that arrived before the
					// flag was visible is read at once rather than waiting on the event.
					if (_tableEntry.TotalBytesRead >= _totalBytesWritten.Value)
					{
						LockHelper.MemoryBarrier();
						_tableEntry.IsWaiting = true;
						LockHelper.MemoryBarrier();
						if (_tableEntry.TotalBytesRead < _totalBytesWritten.Value)
						{
							_tableEntry.IsWaiting = false;
							continue;
						}
						{
							var handlesToWaitOn = _handlesToWaitOn;
							// Index 1 is _disposedEvent, so any result above 0 ends reading.
							if (WaitHandle.WaitAny(handlesToWaitOn) > 0)
								break;
						}
						LockHelper.MemoryBarrier();
						_tableEntry.IsWaiting = false;
					}
					continue;
				}

				LockHelper.MemoryBarrier();
				// A position at or past the buffer end wraps to the first data byte.
				if (_tableEntry.ReaderPositionInBuffer >= _tableEntry.SharedMemoryHandler.BufferSizeInBytes)
					_tableEntry.ReaderPositionInBuffer = _bufferDataStart;

				if (chunkDataLeft == 0)
				{
					chunkDataLeft = _tableEntry.SharedMemoryHandler.ReadInt32(_tableEntry.ReaderPositionInBuffer);
					// A zero count means a header is due. A missing marker throws, and
					// backgroundListenerLoop then resets the position and retries.
					if ((chunkDataLeft & 0xff000000) != 0xfe000000)
						throw new LogChunkCorruptionDetected(
							"Missing chunk integrity check flag (" + chunkDataLeft + "). Reader position = "
							+ _tableEntry.ReaderPositionInBuffer + ", Writer position = " + _writerPosition.Value
							+ ", Bytes read = " + _tableEntry.TotalBytesRead + ", Bytes written = " + _totalBytesWritten.Value);

					chunkDataLeft &= 0x00ffffff;
					if (chunkDataLeft % 4 != 0)
						throw new LogChunkCorruptionDetected(
							"Chunk integrity check flag in invalid (" + chunkDataLeft + "). Reader position = " + _tableEntry.ReaderPositionInBuffer + ", Writer position = " + _writerPosition.Value + ", Bytes read = " + _tableEntry.TotalBytesRead + ", Bytes written = " + _totalBytesWritten.Value);
					// The header counts as read, so the writer can reuse its space.
					_tableEntry.ReaderPositionInBuffer += 4;

					LockHelper.MemoryBarrier();
					_tableEntry.IncrementBytesRead(4);
					continue;
				}

				// Additionally we have the complete chunk in shared memory so we don't need to do any copying
				var bytesWaiting = getBytesWaitingInSharedMemoryBuffer();
				if (remainingChunkBytes == 0)
				{
					// The whole chunk is readable without wrapping, so it is reported straight
					// from shared memory and skipped past.
					if (chunkDataLeft <= bytesWaiting)
					{
						reportChunk(new LogDataChunk(_tableEntry.SharedMemoryHandler, _tableEntry.ReaderPositionInBuffer));

						_tableEntry.ReaderPositionInBuffer += chunkDataLeft;

						LockHelper.MemoryBarrier();
						_tableEntry.IncrementBytesRead(chunkDataLeft);

						chunkDataLeft = 0;
						continue;
					}
					// Otherwise the chunk is assembled in the input buffer over as many passes as
					// arriving data and wrapping need.
					_inputBuffer.EnsureHasSize(chunkDataLeft);
					remainingChunkBytes = chunkDataLeft;
				}

				var transferNow = Math.Min(bytesWaiting, remainingChunkBytes);
				transferChunkDataToInputBuffer(transferNow);

				remainingChunkBytes -= transferNow;

				if (remainingChunkBytes != 0)
					continue;

				// The assembled chunk is reported from offset 0, and the input buffer is then
				// reused for the next chunk.
				reportChunk(new LogDataChunk(_inputBuffer.Handler, 0));

				chunkDataLeft = 0;
				_inputBufferPosition = 0;
			} while (!_exitFlag);
		}

		private void reportChunk(LogDataChunk chunk)
		{
			try
			{
				// Catching listener exceptions lets reading go on; the log buffer is asked to
				// reset this reader's position.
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

		private void backgroundListenerLoop()
		{
			// Set while the thread runs, so getFirstFreeEntrySlot will not reuse this slot even
			// after its id is cleared.
			_tableEntry.HasActiveThread = true;

			try
			{
				for (;;)
					try
					{
						readChunksUntilDisposed();
						break;
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.ToString());
						handleCriticalFailure();
						// Retries after a short pause, unless the listener is stopping.
						if (_exitFlag || _disposedEvent.WaitOne(20))
							break;
					}
			}
			finally
			{
				// Frees the slot for reuse and releases the cleanup thread started by Stop.
				_tableEntry.HasActiveThread = false;
				_backgroundThreadCompletedEvent.Set();
			}
		}

		public void CleanupProcessWatcher()
		{
			_processHandle?.Dispose();
		}

		public void Stop()
		{
			// The flag and the disposed event end the loop and its wait, and clearing the callback
			// makes a late process-exit notice invoke nothing.
			_exitFlag = true;
			_tableEntry.IsWaiting = false;
			OnOwnerProcessTerminated = null;
			_disposedEvent.Set();
			CleanupProcessWatcher();
			// The cleanup thread waits for the reader loop before disposing the buffer and the
			// event. This way Stop, which unregisterListenerAtSlot calls under the system-wide
			// lock, does not block.
			new Thread(
				() =>
				{
					_backgroundThreadCompletedEvent.WaitOne();
					_inputBuffer.Dispose();
					DataAvailableEvent.Close();
				}).Start();
		}
	}
}
