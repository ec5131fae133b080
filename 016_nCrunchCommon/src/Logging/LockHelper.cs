/*
 * Exposes native atomic operations on raw int and long pointers, plus a full memory fence, for
 * lock-free updates to shared values.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace nCrunch.Common.Logging
{
    public static class LockHelper
    {
        /// <summary>
        /// The pointer must address memory that stays fixed, such as a pinned or unmanaged int, for
        /// the whole call.
        /// </summary>
        [DllImport("kernel32.dll")]
        public unsafe static extern int InterlockedAdd(int* variable, int value);

        [DllImport("kernel32.dll")]
        public unsafe static extern int InterlockedIncrement(int* variable);

        [DllImport("kernel32.dll")]
        public unsafe static extern long InterlockedExchange64(long* variable, long value);

        [DllImport("kernel32.dll")]
        public unsafe static extern int InterlockedExchange(int* variable, int value);

        /// <summary>
        /// Stores exChange only when the current value equals comperand and returns the prior
        /// value, so a result equal to comperand means the swap happened.
        /// </summary>
        [DllImport("kernel32.dll")]
        public unsafe static extern int InterlockedCompareExchange(int* destination, int exChange, int comperand);

        [DllImport("kernel32.dll")]
        public unsafe static extern long InterlockedCompareExchange64(long* destination, long exChange, long comperand);

        public static void MemoryBarrier()
        {
            // Neither reads nor writes may be reordered across this call.
            Thread.MemoryBarrier();
        }
    }
}
