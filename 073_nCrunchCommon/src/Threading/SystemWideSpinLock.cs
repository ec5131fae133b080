/*
 * Holds the addresses of an eight-byte block at the given address: four bytes there, then a
 * contention counter in the next four. The members here only record these addresses and read the
 * counter; the process id is fetched once per process and cached.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Common.Threading
{
    public partial class SystemWideSpinLock
    {
        private nint _lockMemoryAddress;
        private nint _contentionCounterAddress;

        private volatile int _ownerThreadId;        

        private static readonly int _currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

        public const int LockSizeInMemory = 8; // 4, 4

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId")]
        private static extern int GetCurrentProcessId();

        public SystemWideSpinLock(IntPtr lockMemoryAddress)
        {
            _lockMemoryAddress = lockMemoryAddress;
            _contentionCounterAddress = new IntPtr(lockMemoryAddress.ToInt64() + 4);            
        }

        public unsafe int GetContentionCounter()
        {
            // A plain, unsynchronised read of the counter's current value.
            return *(int*)_contentionCounterAddress;
        }
    }
}
