using System;
using System.Threading;

namespace nCrunch.Common
{
	/// <summary>
	/// A wait handle that becomes signalled when the process with the given id ends. The process
	/// is polled, so this works for processes this one did not start and on every platform.
	/// </summary>
	public class ProcessWaitHandle : WaitHandle
	{
		private const int PollIntervalMilliseconds = 500;

		private readonly int _processId;
		private readonly ManualResetEvent _exitedEvent = new ManualResetEvent(false);
		private readonly Timer _pollTimer;

		public ProcessWaitHandle(int processId)
		{
			_processId = processId;
			SafeWaitHandle = _exitedEvent.SafeWaitHandle;

			if (!ProcessHelper.CheckProcessExists(processId))
				_exitedEvent.Set();
			else
				_pollTimer = new Timer(poll, null, PollIntervalMilliseconds, PollIntervalMilliseconds);
		}

		private void poll(object state)
		{
			if (ProcessHelper.CheckProcessExists(_processId))
				return;

			_pollTimer.Dispose();
			_exitedEvent.Set();
		}

		protected override void Dispose(bool explicitDisposing)
		{
			_pollTimer?.Dispose();
			base.Dispose(explicitDisposing);
		}
	}
}
