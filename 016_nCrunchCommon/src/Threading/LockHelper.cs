/*
 * Exposes the Win32 Interlocked functions from kernel32 through P/Invoke, for atomic operations on
 * raw int and long pointers, plus a managed full memory barrier.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace nCrunch.Common.Threading
{
	public static class LockHelper
	{
		/// <summary>
		/// These take raw addresses, so callers must pass memory that stays fixed for the duration
		/// of the call.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern unsafe int InterlockedAdd(int* variable, int value);

		[DllImport("kernel32.dll")]
		public static extern unsafe int InterlockedIncrement(int* variable);

		[DllImport("kernel32.dll")]
		public static extern unsafe long InterlockedExchange64(long* variable, long value);

		[DllImport("kernel32.dll")]
		public static extern unsafe int InterlockedExchange(int* variable, int value);

		[DllImport("kernel32.dll")]
		public static extern unsafe int InterlockedCompareExchange(int* destination, int exChange, int comperand);

		[DllImport("kernel32.dll")]
		public static extern unsafe long InterlockedCompareExchange64(long* destination, long exChange, long comperand);

		public static void MemoryBarrier()
		{
			Thread.MemoryBarrier();
		}
	}
}
