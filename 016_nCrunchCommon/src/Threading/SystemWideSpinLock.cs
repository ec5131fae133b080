/*
 * Points at a caller-supplied region of LockSizeInMemory (8) bytes whose second 4-byte int, at
 * offset 4, is the contention counter. GetContentionCounter reads it without synchronisation.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Common.Threading
{
	public class SystemWideSpinLock
	{
		public const int LockSizeInMemory = 8;
		private static readonly int _currentProcessId = GetCurrentProcessId();

		private IntPtr _lockMemoryAddress;
		private IntPtr _contentionCounterAddress;
		private volatile int _ownerThreadId;

		[DllImport("kernel32.dll")]
		private static extern int GetCurrentProcessId();

		public SystemWideSpinLock(IntPtr lockMemoryAddress)
		{
			_lockMemoryAddress = lockMemoryAddress;
			// ToInt64 keeps the offset arithmetic correct for 64-bit addresses.
			_contentionCounterAddress = new IntPtr(lockMemoryAddress.ToInt64() + 4);
		}

		public unsafe int GetContentionCounter()
		{
			var addr = (int*)_contentionCounterAddress;
			return *addr;
		}
	}
}
