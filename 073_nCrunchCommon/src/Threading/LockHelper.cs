/*
 * Exposes the kernel32 interlocked functions on raw pointers, plus a full memory barrier through
 * the managed Interlocked class. Callers need an unsafe context and must keep the pointed-to
 * memory fixed and suitably aligned for each call.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace nCrunch.Common.Threading
{
    public static class LockHelper
    {
        [DllImport("kernel32.dll", EntryPoint = "InterlockedAdd")]
        public static extern unsafe int InterlockedAdd(int* variable, int value);

        [DllImport("kernel32.dll", EntryPoint = "InterlockedIncrement")]
        public static extern unsafe int InterlockedIncrement(int* variable);

        [DllImport("kernel32.dll", EntryPoint = "InterlockedExchange64")]
        public static extern unsafe long InterlockedExchange64(long* variable, long value);

        [DllImport("kernel32.dll", EntryPoint = "InterlockedExchange")]
        public static extern unsafe int InterlockedExchange(int* variable, int value);

        /// <summary>
        /// Writes exChange only if the destination currently equals comperand, and returns the
        /// value found there either way.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "InterlockedCompareExchange")]
        public static extern unsafe int InterlockedCompareExchange(int* destination, int exChange, int comperand);

        [DllImport("kernel32.dll", EntryPoint = "InterlockedCompareExchange64")]
        public static extern unsafe long InterlockedCompareExchange64(long* destination, long exChange, long comperand);

        public static void MemoryBarrier()
        {
            Interlocked.MemoryBarrier();
        }
    }
}
