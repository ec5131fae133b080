/*
 * Passes one byte message at a time between processes through a named shared memory block and a
 * named auto-reset event. The block holds a system-wide spin lock at offset 0, the pipe state at
 * 8, the message length at 12 and the message bytes from 16. A writer retries every millisecond
 * until the state is Clear, then fills the slot and marks it Full. A reader waits for the event,
 * copies the message out under the lock and marks the slot Clear.
 */
using System;
using System.Threading;
using nCrunch.TestRuntime.DotNetCore.Threading;

namespace nCrunch.TestRuntime.DotNetCore
{
    public class MultiprocessDataPipe : IDisposable
    {
        public enum PipeState
        {
            Clear = 0,
            Full = 1,
            Closed = 2
        }

        private readonly RuntimeSharedMemory _sharedMemory;
        private readonly int _maxSize;
        private readonly EventWaitHandle _dataAvailableEvent;
        private readonly ManualResetEvent _readerClosedEvent;
        private readonly SystemWideSpinLock _lock;
        private readonly WaitHandle[] _waitHandles;

        private const int _pipeStateOffset = 8;
        private const int _dataLengthOffset = 12;
        private const int _dataOffset = 16;

        public MultiprocessDataPipe(string pipeName, int maxSize, bool isWriter)
        {
            _maxSize = maxSize;
            // Sized for the 16 header bytes plus maxSize. With maxSize 1000 the block is 1016
            // bytes, and a full-size message ends exactly at the block's end.
            _sharedMemory = new RuntimeSharedMemory(@"NCrunch.MultiprocessDataPipeMemory." + pipeName, maxSize + _pipeStateOffset + 8);
            _dataAvailableEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"NCrunch.MultiprocessDataPipeDataAvailableEvent." + pipeName);
            _lock = new SystemWideSpinLock(_sharedMemory.GetIntPtr(0));
            if (!isWriter)
            {
                _readerClosedEvent = new ManualResetEvent(false);
                // Only a reader gets the unnamed closed event, so Dispose in the same process can
                // release a Read that is blocked in WaitAny.
                _waitHandles = new WaitHandle[] { _dataAvailableEvent, _readerClosedEvent };
            }
            else
                _waitHandles = new WaitHandle[] { _dataAvailableEvent };
        }

        public void Write(byte[] data)
        {
            if (data.Length > _maxSize)
                throw new Exception("Data pipe max size exceeded (" + data.Length + "/" + _maxSize + ")");

            var dataWritten = false;

            while (!dataWritten)
            {
                // Checked before every attempt, so once a reader has closed the pipe the writer
                // returns and the message is dropped.
                if (State == PipeState.Closed)
                    return;

                _lock.DoWithLock(() =>
                {
                    if (State != PipeState.Clear)
                        return;

                    _sharedMemory.WriteInt32(_dataLengthOffset, data.Length);
                    _sharedMemory.WriteByteArray(_dataOffset, data);

                    // The event is set while the lock is still held, so a woken reader cannot take
                    // the lock until State is Full.
                    _dataAvailableEvent.Set();
                    State = PipeState.Full;
                    dataWritten = true;
                });

                if (!dataWritten)
                    Thread.Sleep(1);
            }
        }

        public byte[] Read()
        {
            var waitResult = WaitHandle.WaitAny(_waitHandles);
            // WaitAny returns the index of the signalled handle. If that handle is the closed
            // event, the reader has shut down and null is returned.
            if (_waitHandles[waitResult] == _readerClosedEvent)
                return null;

            byte[] data = null;

            _lock.DoWithLock(() =>
            {
                // data stays null when the slot is not Full, so Read can return null even though
                // the pipe is not closed.
                if (State != PipeState.Full)
                    return;

                var dataLength = _sharedMemory.ReadInt32(_dataLengthOffset);
                data = _sharedMemory.ReadByteArray(_dataOffset, (uint) dataLength);

                State = PipeState.Clear;
            });

            return data;
        }

        public PipeState State
        {
            get { return (PipeState) _sharedMemory.ReadInt32(_pipeStateOffset); }
            set { _sharedMemory.WriteInt32(_pipeStateOffset, (int) value); }
        }

        public void Dispose()
        {
            if (_readerClosedEvent != null)
            {
                _readerClosedEvent.Set(); // Signal that reading out the buffer is abandoned
                // Once State is Closed, Write calls in other processes return at their next check
                // instead of retrying.
                State = PipeState.Closed;
            }
            _readerClosedEvent?.Close();
            _dataAvailableEvent.Close();
            _sharedMemory.Dispose();
        }
    }
}
