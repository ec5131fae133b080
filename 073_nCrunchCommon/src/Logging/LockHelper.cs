using System.Runtime.InteropServices;
using System.Threading;
// ReSharper disable InconsistentNaming

namespace nCrunch.Common.Logging
{
	/// <summary>
	/// Every extern here binds to kernel32.dll, so these calls only load on Windows; pointer
	/// arguments must address pinned or unmanaged memory that stays valid for the call.
	/// </summary>
	public static class LockHelper
	{
		/// <summary>
		/// Use InterlockedAdd instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedAdd")]
		public static extern unsafe int InterlockedAdd(int* variable, int value);

		/// <summary>
		/// Use InterlockedIncrement instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedIncrement")]
		public static extern unsafe int InterlockedIncrement(int* variable);

		/// <summary>
		/// Use InterlockedExchange64 instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedExchange64")]
		public static extern unsafe long InterlockedExchange64(long* variable, long value);

		/// <summary>
		/// Use InterlockedExchange instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedExchange")]
		public static extern unsafe int InterlockedExchange(int* variable, int value);

		/// <summary>
		/// Use InterlockedCompareExchange instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedCompareExchange")]
		public static extern unsafe int InterlockedCompareExchange(int* destination, int exChange, int comperand);

		/// <summary>
		/// Use InterlockedCompareExchange64 instead of the CLR provided Interlocked implementation 
		/// until the MONO CLR implementation properly wraps this method of Kernel32.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "InterlockedCompareExchange64")]
		public static extern unsafe long InterlockedCompareExchange64(long* destination, long exChange, long comperand);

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
