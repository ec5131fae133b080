/*
 * Maintains one process's view of a table of up to ten log readers held in shared memory. The
 * table is a next-id counter and a version counter, followed by one LogListenerTableEntry per
 * slot. Changes are made under a system-wide spin lock and bump the shared version. Each public
 * read first compares that version with the cached one and rebuilds _listeners on a mismatch.
 * Local registrations get a running RegisteredLogListener, and entries of other processes get
 * proxies that unregister themselves when their owning process exits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Linq;
using nCrunch.Common.Buffering;
using nCrunch.Common.Threading;

namespace nCrunch.Common.Logging
{
	public class LogListenerTable : IEnumerable<RegisteredLogListener>, IDisposable
	{
		public const int MaxListeners = 10;

		private readonly UnsafeBufferHandler _sharedMemoryHandler;
		private readonly int _tableStartOffset;
		private readonly int _bufferDataStart;
		private readonly SystemWideSpinLock _listenerTableLock;
		private LogBufferValue32 _writerPosition;
		private LogBufferValue64 _totalBytesWritten;

		/// <summary>
		/// Shared version last mirrored into _listeners; a difference from UnmanagedTableVersion
		/// means another process changed the table.
		/// </summary>
		private int _tableVersion;
		private int _listenerCount;
		private SharedMemoryLogBuffer _logBuffer;

		/// <summary>
		/// Local mirror indexed like the shared slots; null where the slot was free at the last
		/// sync.
		/// </summary>
		private readonly RegisteredLogListener[] _listeners = new RegisteredLogListener[MaxListeners];

		public LogListenerTable(UnsafeBufferHandler handler, int tableStartOffset, LogBufferValue32 writerPosition, LogBufferValue64 totalBytesWritten, int bufferDataStart, SystemWideSpinLock listenerTableLock, SharedMemoryLogBuffer logBuffer)
		{
			_listenerTableLock = listenerTableLock;
			_sharedMemoryHandler = handler;
			_bufferDataStart = bufferDataStart;
			_tableStartOffset = tableStartOffset;
			_writerPosition = writerPosition;
			_totalBytesWritten = totalBytesWritten;
			_logBuffer = logBuffer;
		}

		private LogListenerTableEntry getTableEntry(int index)
		{
			// Entries follow the two 4-byte counters; e.g. slot 2 starts at _tableStartOffset + 8
			// + 2 × 22 = _tableStartOffset + 52.
			return new LogListenerTableEntry(_sharedMemoryHandler, _tableStartOffset + 4 + 4 + index * LogListenerTableEntry.EntrySize);
		}

		private int fetchNextId()
		{
			// Read, increment and write back are not atomic together; RegisterListener calls this
			// only while holding the system-wide lock.
			var nextId = _sharedMemoryHandler.ReadInt32(_tableStartOffset);
			nextId++;
			_sharedMemoryHandler.WriteInt32(_tableStartOffset, nextId);
			return nextId;
		}

		private int UnmanagedTableVersion
		{
			get { return _sharedMemoryHandler.ReadInt32(_tableStartOffset + 4); }
		}

		private void incrementTableVersion()
		{
			// Taking the new shared value as the local version keeps this process's own change
			// from triggering a resync.
			_sharedMemoryHandler.InterlockedIncrementInt32(_tableStartOffset + 4);
			_tableVersion = UnmanagedTableVersion;
		}

		private int getFirstFreeEntrySlot()
		{
			for (var i = 0; i < MaxListeners; ++i)
			{
				var entry = getTableEntry(i);
				// A cleared slot whose reader thread is still running is skipped, so a new reader
				// never shares a slot with an exiting thread.
				if (!entry.IsActive && !entry.HasActiveThread)
					return i;
			}

			throw new ApplicationException("Max log listeners exceeded (" + MaxListeners + " >= " + MaxListeners + ")");
		}

		public IEnumerator<RegisteredLogListener> GetEnumerator()
		{
			ensureListenersAreInSync();
			return new LogListenerEnumerator(_listeners, _listenerCount);
		}

		public ulong GetLowestTotalBytesRead()
		{
			ensureListenersAreInSync();

			if (_listenerCount == 0)
				return _totalBytesWritten.Value;

			var index = 0;
			var count = 0;
			var result = _totalBytesWritten.Value;
			// The result is the lowest TotalBytesRead, capped at total written, which is also the
			// result with no readers; e.g. written 1000 with readers at 600 and 900 gives 600. The
			// loop stops after _listenerCount non-null slots.
			for (; index < _listeners.Length; index++)
			{
				var listener = _listeners[index];
				if (listener != null)
				{
					var totalBytesRead = listener.TableEntry.TotalBytesRead;
					if (totalBytesRead < result)
						result = totalBytesRead;
					count++;
					if (count == _listenerCount)
						break;
				}
			}

			return result;
		}

		public void RegisterListener(ISharedMemoryLogListener listener)
		{
			_listenerTableLock.DoWithLock(
				() =>
				{
					ensureListenersAreInSync();

					var index = getFirstFreeEntrySlot();
					var tableEntry = getTableEntry(index);

					// A non-zero id marks the slot active for every process, and it must be set
					// before construction because the data-available event is named after
					// ReaderId.
					tableEntry.ReaderId = fetchNextId();
					tableEntry.ReaderProcessId = Process.GetCurrentProcess().Id;
					_logBuffer.ResetListenerPosition(tableEntry);

					var logListener = new RegisteredLogListener(listener, tableEntry, _writerPosition, _totalBytesWritten, _bufferDataStart, _logBuffer);
					_listeners[index] = logListener;

					incrementTableVersion();
					_listenerCount++;

					logListener.StartListening();
				});
		}

		private int findListenerSlot(Func<RegisteredLogListener, bool> predicate)
		{
			for (var i = 0; i < _listeners.Length; ++i)
				if (predicate(_listeners[i]))
					return i;

			return -1;
		}

		public void UnregisterListener(ISharedMemoryLogListener listener)
		{
			_listenerTableLock.DoWithLock(
				() =>
				{
					ensureListenersAreInSync();
					// Slots may be null, hence the null-conditional; an unknown listener yields
					// -1, which unregisterListenerAtSlot ignores.
					unregisterListenerAtSlot(findListenerSlot(l => l?.Listener == listener));
				});
		}

		public void UnregisterListener(RegisteredLogListener listener)
		{
			_listenerTableLock.DoWithLock(
				() =>
				{
					ensureListenersAreInSync();
					unregisterListenerAtSlot(findListenerSlot(l => l == listener));
				});
		}

		private void unregisterListenerAtSlot(int slot)
		{
			if (slot < 0)
				return;

			var entry = getTableEntry(slot);
			// Clearing the shared id removes the reader for every process on its next sync.
			entry.Deactivate();
			_listeners[slot].Stop();
			_listeners[slot] = null;

			incrementTableVersion();

			_listenerCount--;
		}

		private void ensureListenersAreInSync()
		{
			// The full rebuild runs only after the cheap version check shows a change.
			if (_tableVersion != UnmanagedTableVersion)
				_listenerTableLock.DoWithLock(synchroniseListenersWithUnmanagedTable);
		}

		private void synchroniseListenersWithUnmanagedTable()
		{
			for (var i = 0; i < MaxListeners; ++i)
			{
				var tableEntry = getTableEntry(i);
				var listener = _listeners[i];

				// Known in shared memory but not here: adopt a proxy if the owning process still
				// runs, otherwise clear the entry and its HasActiveThread flag so the slot can be
				// reused.
				if (tableEntry.IsActive && listener == null)
				{
					if (ProcessHelper.CheckProcessExists(tableEntry.ReaderProcessId))
					{
						listener = new RegisteredLogListener(tableEntry, _writerPosition, _totalBytesWritten, _bufferDataStart, _logBuffer);
						// The dead owner's thread can no longer clear HasActiveThread, so the
						// callback clears it after unregistering.
						listener.OnOwnerProcessTerminated = l =>
							{
								UnregisterListener(l);
								var siblingTableEntry = l.TableEntry;
								siblingTableEntry.HasActiveThread = false;
							};
						_listeners[i] = listener;
						_listenerCount++;
					}
					else
					{
						tableEntry.HasActiveThread = false;
						tableEntry.Deactivate();
					}
				}
				else if (!tableEntry.IsActive && listener != null)
				{
					listener.CleanupProcessWatcher();
					_listeners[i] = null;
					_listenerCount--;
				}
			}

			_tableVersion = UnmanagedTableVersion;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			// Yields every raw slot, nulls included, without a resync.
			return _listeners.GetEnumerator();
		}

		public void Dispose()
		{
			// ToArray takes a snapshot because unregistering changes _listeners. This process's
			// readers are unregistered, while other processes' readers only release their watchers
			// and stay active in shared memory.
			foreach (var listener in this.ToArray())
			{
				if (listener.TableEntry.ReaderProcessId == Process.GetCurrentProcess().Id)
					UnregisterListener(listener);
				else
					listener.CleanupProcessWatcher();
			}
		}

		/// <summary>
		/// Walks the slots, skipping nulls, and stops after reporting the count captured at
		/// creation.
		/// </summary>
		private struct LogListenerEnumerator : IEnumerator<RegisteredLogListener>
		{
			private RegisteredLogListener[] _listeners;
			private int _currentIndex;
			private int _reportedListenerCount;
			private int _totalListenerCount;

			public LogListenerEnumerator(RegisteredLogListener[] listeners, int totalListenerCount)
			{
				_listeners = listeners;
				_currentIndex = -1;
				_totalListenerCount = totalListenerCount;
				_reportedListenerCount = 0;
			}

			public RegisteredLogListener Current
			{
				get { return _listeners[_currentIndex]; }
			}

			object IEnumerator.Current
			{
				get { return _listeners[_currentIndex]; }
			}

			public void Dispose()
			{
			}

			public bool MoveNext()
			{
				if (_reportedListenerCount >= _totalListenerCount)
					return false;

				_currentIndex++;
				while (_currentIndex < _listeners.Length && _listeners[_currentIndex] == null)
					_currentIndex++;

				_reportedListenerCount++;

				return _currentIndex < _listeners.Length;
			}

			public void Reset()
			{
				_currentIndex = -1;
				_reportedListenerCount = 0;
			}
		}
	}
}
