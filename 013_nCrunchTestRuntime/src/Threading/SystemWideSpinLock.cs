using System;
using System.Threading;

namespace nCrunch.TestRuntime.Threading
{
    /// <summary>
    /// A lock held in shared memory, so it excludes threads of every process that maps the same
    /// memory. The lock word at offset 0 holds the owning process id (0 when free) and the int at
    /// offset 4 counts how often a caller had to wait.
    /// </summary>
    public class SystemWideSpinLock
    {
        private nint _lockMemoryAddress;
        private nint _contentionCounterAddress;

        private volatile int _ownerThreadId;

        private static readonly int _currentProcessId = (int) Win32.GetCurrentProcessId();

        public const int LockSizeInMemory = 8; // 4, 4

        public SystemWideSpinLock(IntPtr lockMemoryAddress)
        {
            _lockMemoryAddress = lockMemoryAddress;
            _contentionCounterAddress = new IntPtr(lockMemoryAddress.ToInt64() + 4);
        }

        public unsafe int GetContentionCounter()
        {
            return *(int*)_contentionCounterAddress;
        }

        /// <summary>
        /// Re-entrant for the owning thread: a nested call runs the action without taking the lock
        /// again.
        /// </summary>
        public unsafe void DoWithLock(LockedAction action)
        {
            var currentThreadId = Thread.CurrentThread.ManagedThreadId;
            if (_ownerThreadId == currentThreadId)
            {
                action();
                return;
            }

            var lockWord = (int*)_lockMemoryAddress;
            while (Interlocked.CompareExchange(ref *lockWord, _currentProcessId, 0) != 0)
            {
                Interlocked.Increment(ref *(int*)_contentionCounterAddress);
                Thread.Sleep(0);
            }

            _ownerThreadId = currentThreadId;
            try
            {
                action();
            }
            finally
            {
                _ownerThreadId = 0;
                Interlocked.Exchange(ref *lockWord, 0);
            }
        }
    }
}
