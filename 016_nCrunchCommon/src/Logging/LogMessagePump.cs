/*
 * Moves logging off the caller's thread: QueueMessage enqueues under a lock and signals an
 * auto-reset event, and a below-normal background thread wakes up, drains the queue into
 * Logger.LogLine, then waits again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace nCrunch.Common.Logging
{
	public class LogMessagePump : IDisposable
	{
		private volatile bool _exitFlag;
		private AutoResetEvent _pumpEvent;
		private Queue<QueuedLogMessage> _messages = new Queue<QueuedLogMessage>();

		public LogMessagePump()
		{
			_pumpEvent = new AutoResetEvent(false);
			new Thread(pumpMessagesOnBackgroundThread) { Priority = ThreadPriority.BelowNormal, Name = "NCrunchLogPump", IsBackground = true }.Start();
		}

		public void Dispose()
		{
			// Once the pump thread sees this flag it returns, so messages still queued are not
			// logged.
			_exitFlag = true;
			_pumpEvent.Set();
		}

		public void QueueMessage(LogVerbosity verbosity, string line)
		{
			lock (_messages)
			{
				// Beyond 100000 queued lines, new messages are dropped, which bounds memory if the
				// pump falls behind.
				if (_messages.Count > 100000)
					return;

				_messages.Enqueue(new QueuedLogMessage { Verbosity = verbosity, Line = line });
			}

			_pumpEvent.Set();
		}

		private void pumpMessagesOnBackgroundThread()
		{
			ErrorHandler.DoWithErrorHandling(
				() =>
				{
					LoggingHelper.CustomThreadName = "UILog";
					while (true)
					{
						_pumpEvent.WaitOne();
						if (_exitFlag)
							return;

						// The whole queue is drained on each wake-up because several Set calls can
						// merge into one signal.
						for (;;)
						{
							var message = getNextMessage();
							if (message == null)
								break;
							Logger.LogLine(message.Value.Verbosity, message.Value.Line);
						}
					}
				});
		}

		private QueuedLogMessage? getNextMessage()
		{
			lock (_messages)
			{
				if (_messages.Count == 0)
					return null;

				return _messages.Dequeue();
			}
		}

		private struct QueuedLogMessage
		{
			public LogVerbosity Verbosity;
			public string Line;
		}
	}
}
