/*
 * Wraps an action with a name and an optional core list, so it can run on a thread the caller
 * supplies and be waited on. Start runs the action at lowest managed priority with the logging
 * thread name set. Afterwards it always restores both and signals a manual-reset event, even when
 * the action throws. Join blocks on that event; because the event is never reset, later Join calls
 * return at once.
 */
using System;
using System.Threading;
using nCrunch.Common.Logging;
using System.Runtime.InteropServices;

namespace nCrunch.Common.Threading
{
	public class PooledWorkItem
	{
		// ReSharper disable MemberCanBePrivate.Local
		// ReSharper disable InconsistentNaming
		private enum ThreadPriority
		{
			/// <summary>
			/// Values mirror the Win32 thread priority constants taken by SetThreadPriority.
			/// </summary>
			THREAD_MODE_BACKGROUND_BEGIN = 0x00010000, THREAD_MODE_BACKGROUND_END = 0x00020000,
			THREAD_PRIORITY_ABOVE_NORMAL = 1,
			THREAD_PRIORITY_BELOW_NORMAL = -1,
			THREAD_PRIORITY_HIGHEST = 2,
			THREAD_PRIORITY_IDLE = -15,
			THREAD_PRIORITY_LOWEST = -2,
			THREAD_PRIORITY_NORMAL = 0,
			THREAD_PRIORITY_TIME_CRITICAL = 15,
		}
		// ReSharper restore InconsistentNaming
		// ReSharper restore MemberCanBePrivate.Local

		private readonly ManualResetEvent _completionHandle;
		private readonly Action _action;

		[DllImport("kernel32.dll")]
		private static extern uint GetCurrentThreadId();

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentThread();

		[DllImport("kernel32.dll")]
		private static extern bool SetThreadPriority(IntPtr hThread, ThreadPriority nPriority);

		[DllImport("kernel32.dll")]
		private static extern ThreadPriority GetThreadPriority(IntPtr hThread);

		public PooledWorkItem(Action action, string name, int[] useCores)
		{
			Name = name;
			_action = action;
			_completionHandle = new ManualResetEvent(false);
			UseCores = useCores;
		}

		/// <summary>
		/// Core indexes handed to the affinitiser by ThreadFactory; may be null.
		/// </summary>
		public int[] UseCores { get; private set; }
		public string Name { get; private set; }

		public void Join()
		{
			_completionHandle.WaitOne();
		}

		public void Start()
		{
			// Through the managed priority, which is kernel32's on Windows and works under Mono too.
			var currentPriority = Thread.CurrentThread.Priority;
			try
			{
				Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
				LoggingHelper.CustomThreadName = Name;
				_action();
			}
			finally
			{
				Thread.CurrentThread.Priority = currentPriority;
				LoggingHelper.CustomThreadName = null;
				_completionHandle.Set();
			}
		}
	}
}
