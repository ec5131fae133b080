using System.Runtime.InteropServices;
using System.Threading;
// ReSharper disable InconsistentNaming

namespace nCrunch.Common.Logging
{
	/// <summary>
	/// Atomic operations on shared memory; pointer arguments must address pinned or unmanaged
	/// memory that stays valid for the call. They use the managed Interlocked API, which Mono
	/// implements too (kernel32 exists only on Windows).
	/// </summary>
	public static class LockHelper
	{
		/// <summary>
		/// Use InterlockedAdd instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe int InterlockedAdd(int* variable, int value) => Interlocked.Add(ref *variable, value);

		/// <summary>
		/// Use InterlockedIncrement instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe int InterlockedIncrement(int* variable) => Interlocked.Increment(ref *variable);

		/// <summary>
		/// Use InterlockedExchange64 instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe long InterlockedExchange64(long* variable, long value) => Interlocked.Exchange(ref *variable, value);

		/// <summary>
		/// Use InterlockedExchange instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe int InterlockedExchange(int* variable, int value) => Interlocked.Exchange(ref *variable, value);

		/// <summary>
		/// Use InterlockedCompareExchange instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe int InterlockedCompareExchange(int* destination, int exChange, int comperand) => Interlocked.CompareExchange(ref *destination, exChange, comperand);

		/// <summary>
		/// Use InterlockedCompareExchange64 instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		public static unsafe long InterlockedCompareExchange64(long* destination, long exChange, long comperand) => Interlocked.CompareExchange(ref *destination, exChange, comperand);

		/// <summary>
		/// Callers get a full fence through the managed Interlocked API, since this one has no
		/// kernel32 counterpart in the class.
		/// </summary>
		public static void MemoryBarrier()
		{
			// Reads and writes are not reordered across this point by the processor or the
			// runtime, which pairs with the native atomics above when a value is also read without
			// them.
			Interlocked.MemoryBarrier();
		}
	}
}
