/*
 * Keeps a fixed table of up to ten log listener entries in shared memory, so that every process
 * using the same log buffer agrees on who is reading. The shared table starts with a next-id
 * counter and a version counter, followed by one LogListenerTableEntry per slot. Each process
 * keeps a managed array of RegisteredLogListener objects parallel to those slots. Any change to
 * the shared table bumps the shared version, and public reads first compare it with the locally
 * remembered version and rebuild the managed array when they differ. Registration and removal run
 * under a SystemWideSpinLock, so slots and ids are handed out one process at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using nCrunch.Common.Buffering;
using nCrunch.Common.Threading;

namespace nCrunch.Common.Logging
{
    public class LogListenerTable : IEnumerable<RegisteredLogListener>, IDisposable
    {
        /// <summary>
        /// Yields the non-null slots in slot order and stops once the listener count captured at
        /// creation has been reported, so trailing empty slots are not scanned.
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
                get 
                {
                    return _listeners[_currentIndex];
                }
            }

            object IEnumerator.Current
            {
                get 
                {
                    return _listeners[_currentIndex];
                }
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// Example with slots [A, null, B] and a count of 2: the first call lands on A, the
            /// second skips the null and lands on B, and the third returns false because two have
            /// been reported.
            /// </summary>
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

        
        public const int MaxListeners = 10;

        private readonly UnsafeBufferHandler _sharedMemoryHandler;
        private readonly int _tableStartOffset;
        private readonly int _bufferDataStart;
        private readonly SystemWideSpinLock _listenerTableLock;
        private readonly RegisteredLogListener[] _listeners = new RegisteredLogListener[MaxListeners];
        private LogBufferValue32 _writerPosition;
        private LogBufferValue64 _totalBytesWritten;
        /// <summary>
        /// The shared version this process last synchronised with, compared against
        /// UnmanagedTableVersion to detect changes made elsewhere.
        /// </summary>
        private int _tableVersion;
        private int _listenerCount;
        private SharedMemoryLogBuffer _logBuffer;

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

        /// <summary>
        /// Entries follow the two 4-byte header counters, so slot 2, for example, begins at
        /// tableStartOffset + 8 + 2 * 22.
        /// </summary>
        private LogListenerTableEntry getTableEntry(int index)
        {
            return new LogListenerTableEntry(_sharedMemoryHandler, _tableStartOffset + 4 + 4 + index * LogListenerTableEntry.EntrySize);
        }

        /// <summary>
        /// The read-increment-write is not atomic, and its only caller runs it inside the table
        /// lock. Starting from a stored 0, the first id is 1, which keeps it distinct from the 0
        /// that marks an inactive entry.
        /// </summary>
        private int fetchNextId()
        {
            var id = _sharedMemoryHandler.ReadInt32(_tableStartOffset);
            id++;
            _sharedMemoryHandler.WriteInt32(_tableStartOffset, id);
            return id;
        }

        private int UnmanagedTableVersion
        {
            get { return _sharedMemoryHandler.ReadInt32(_tableStartOffset + 4); }
        }

        /// <summary>
        /// Records the new value locally too, so this process does not treat its own change as
        /// foreign and resynchronise.
        /// </summary>
        private void incrementTableVersion()
        {
            _sharedMemoryHandler.InterlockedIncrementInt32(_tableStartOffset + 4);
            _tableVersion = UnmanagedTableVersion;
        }

        /// <summary>
        /// A slot is free only when its entry is inactive and no reader thread still runs on it. A
        /// slot whose thread is still winding down after Stop is therefore not reused. Throws once
        /// all ten slots are taken.
        /// </summary>
        private int getFirstFreeEntrySlot()
        {
            int i = 0;
            for (; i < MaxListeners; i++)
            {
                var entry = getTableEntry(i);
                if (!entry.IsActive && !entry.HasActiveThread)
                    return i;
            }

            throw new ApplicationException("Max log listeners exceeded (" + i + " >= " + MaxListeners + ")");
        }

        public IEnumerator<RegisteredLogListener> GetEnumerator()
        {
            ensureListenersAreInSync();
            return new LogListenerEnumerator(_listeners, _listenerCount);
        }

        /// <summary>
        /// Starts from the total written and takes the minimum TotalBytesRead over the registered
        /// listeners. With no listeners the result is the total written itself. The scan stops once
        /// the counted number of listeners has been seen.
        /// </summary>
        public ulong GetLowestTotalBytesRead()
        {
            ensureListenersAreInSync();

            if (_listenerCount == 0)
                return _totalBytesWritten.Value;

            int i = 0;

            int listenersFound = 0;
            ulong result = _totalBytesWritten.Value;
            while (i < _listeners.Length)
            {
                var listener = _listeners[i];
                if (listener != null)
                {
                    var readerBytesRead = listener.TableEntry.TotalBytesRead;
                    if (readerBytesRead < result)
                        result = readerBytesRead;

                    listenersFound++;
                    if (listenersFound == _listenerCount)
                        break;
                }
                i++;
            }

            return result;
        }

        /// <summary>
        /// The entry becomes active when ReaderId is set, and its read position is reset and the
        /// managed listener built before the version is bumped. A process that resynchronises
        /// therefore finds a complete entry. The reader thread starts last.
        /// </summary>
        public void RegisterListener(ISharedMemoryLogListener listener)
        {
            _listenerTableLock.DoWithLock(() =>
            {
                ensureListenersAreInSync();

                var entrySlot = getFirstFreeEntrySlot();
                var tableEntry = getTableEntry(entrySlot);

                tableEntry.ReaderId = fetchNextId();
                tableEntry.ReaderProcessId = Process.GetCurrentProcess().Id;

                _logBuffer.ResetListenerPosition(tableEntry);

                var registeredListener = new RegisteredLogListener(listener, tableEntry, _writerPosition, _totalBytesWritten, _bufferDataStart, _logBuffer);
                _listeners[entrySlot] = registeredListener;

                incrementTableVersion();
                _listenerCount++;

                registeredListener.StartListening();
            });
        }


        /// <summary>
        /// Null slots reach the predicate too, which is why the lookups below use null-safe
        /// comparisons. Returns -1 when nothing matches.
        /// </summary>
        private int findListenerSlot(Func<RegisteredLogListener, bool> predicate)
        {
            for (int i = 0; i < _listeners.Length; i++)
                if (predicate(_listeners[i]))
                    return i;

            return -1;
        }

        public void UnregisterListener(ISharedMemoryLogListener listener)
        {
            _listenerTableLock.DoWithLock(() =>
            {
                ensureListenersAreInSync();
                unregisterListenerAtSlot(findListenerSlot(l => l?.Listener == listener));
            });
        }

        public void UnregisterListener(RegisteredLogListener listener)
        {
            _listenerTableLock.DoWithLock(() =>
            {
                ensureListenersAreInSync();
                unregisterListenerAtSlot(findListenerSlot(l => l == listener));
            });
        }

        /// <summary>
        /// A slot of -1 (not found) is ignored. The shared entry is deactivated first, so it shows
        /// as free, and then the local reader thread is told to stop.
        /// </summary>
        private void unregisterListenerAtSlot(int slot)
        {
            if (slot < 0)
                return;

            getTableEntry(slot).Deactivate();

            _listeners[slot].Stop();
            _listeners[slot] = null;

            incrementTableVersion();
            _listenerCount--;
        }

        private void ensureListenersAreInSync()
        {
            if (_tableVersion != UnmanagedTableVersion)
                _listenerTableLock.DoWithLock(synchroniseListenersWithUnmanagedTable);
        }

        /// <summary>
        /// Works slot by slot. An active shared entry with no local object is adopted if its owner
        /// process still exists, or cleared if that process is gone. A local object whose shared
        /// entry went inactive loses its process watcher and is dropped.
        /// </summary>
        private void synchroniseListenersWithUnmanagedTable()
        {
            for (int i = 0; i < MaxListeners; i++)
            {
                var unmanagedEntry = getTableEntry(i);
                var managedEntry = _listeners[i];

                if (unmanagedEntry.IsActive && managedEntry == null)
                {
                    if (ProcessHelper.CheckProcessExists(unmanagedEntry.ReaderProcessId))
                    {
                        // An adopted listener has no ISharedMemoryLogListener and no thread here;
                        // it only watches its owner process. When that process exits, the entry is
                        // unregistered and HasActiveThread is cleared on its behalf, because the
                        // dead process can no longer clear it, and this frees the slot.
                        managedEntry = new RegisteredLogListener(unmanagedEntry, _writerPosition, _totalBytesWritten, _bufferDataStart, _logBuffer) {OnOwnerProcessTerminated = l =>
                        {
                            UnregisterListener(l);

                            var entry = l.TableEntry;
                            entry.HasActiveThread = false;
                        }};

                        _listeners[i] = managedEntry;
                        _listenerCount++;
                    }
                    else
                    {
                        unmanagedEntry.HasActiveThread = false;
                        unmanagedEntry.Deactivate();
                    }
                }
                else if (!unmanagedEntry.IsActive && managedEntry != null)
                {
                    managedEntry.CleanupProcessWatcher();

                    _listeners[i] = null;
                    _listenerCount--;
                }
            }

            _tableVersion = UnmanagedTableVersion;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _listeners.GetEnumerator();
        }

        /// <summary>
        /// Iterates a snapshot because unregistering changes the listener array. Listeners owned by
        /// this process are unregistered and stopped, while those of other processes only lose
        /// their process watcher and stay in the shared table.
        /// </summary>
        public void Dispose()
        {
            foreach (var listener in this.ToArray())
            {
                if (listener.TableEntry.ReaderProcessId == Process.GetCurrentProcess().Id)
                    UnregisterListener(listener);
                else
                    listener.CleanupProcessWatcher();
            }
        }
    }
}
