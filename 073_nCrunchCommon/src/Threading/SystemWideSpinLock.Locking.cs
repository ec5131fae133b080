using System;
using System.Threading;

namespace nCrunch.Common.Threading
{
	/// <summary>
	/// The lock word holds 0 when free and the owning process's id when taken, so processes sharing
	/// the memory exclude each other. A lock left taken by a process that has since died is taken
	/// over. The owning thread may take the lock again while holding it.
	/// </summary>
	public partial class SystemWideSpinLock
	{
		private const int SpinsBetweenOwnerChecks = 2000;

		public unsafe void DoWithLock(Action action)
		{
			var currentThreadId = Thread.CurrentThread.ManagedThreadId;
			if (_ownerThreadId == currentThreadId)
			{
				action();
				return;
			}

			var lockWord = (int*)_lockMemoryAddress;
			var spins = 0;

			while (true)
			{
				var owner = Interlocked.CompareExchange(ref *lockWord, _currentProcessId, 0);
				if (owner == 0)
					break;

				if (spins == 0)
					Interlocked.Increment(ref *(int*)_contentionCounterAddress);

				spins++;
				if (spins % SpinsBetweenOwnerChecks == 0 && owner != _currentProcessId && !ProcessHelper.CheckProcessExists(owner))
					Interlocked.CompareExchange(ref *lockWord, 0, owner);

				if (spins % 20 == 0)
					Thread.Sleep(1);
				else
					Thread.Yield();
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
