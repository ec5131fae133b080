/*
 * Hands log lines from any thread to one background thread that writes them through
 * Logger.LogLine. QueueMessage appends to a locked queue and signals an auto-reset event, and the
 * pump thread wakes, drains the queue and waits again. Dispose sets the exit flag and signals, so
 * the thread returns at its next wake-up.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace nCrunch.Common.Logging
{
    public class LogMessagePump : IDisposable
    {
        struct QueuedLogMessage
        {
            public LogVerbosity Verbosity;
            public string Line;
        }

        private Queue<QueuedLogMessage> _messages = new Queue<QueuedLogMessage>();
        private volatile bool _exitFlag;
        private AutoResetEvent _pumpEvent;

        public LogMessagePump()
        {
            _pumpEvent = new AutoResetEvent(false);
            new Thread(pumpMessagesOnBackgroundThread) { Name = "NCrunchLogPump", IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _exitFlag = true;
            _pumpEvent.Set();
        }

        private void pumpMessagesOnBackgroundThread()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                LoggingHelper.CustomThreadName = "UILog";

                while (true)
                {
                    _pumpEvent.WaitOne();
                    if (_exitFlag)
                        return;

                    // Several QueueMessage calls can collapse into a single signal of the
                    // auto-reset event, so this loop keeps dequeuing until the queue is empty.
                    while (true)
                    {
                        var nextMessage = getNextMessage();
                        if (!nextMessage.HasValue)
                            break;

                        Logger.LogLine(nextMessage.Value.Verbosity, nextMessage.Value.Line);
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

        public void QueueMessage(LogVerbosity verbosity, string line)
        {
            lock (_messages)
            {
                // Once more than 100000 lines are pending, new lines are dropped instead of
                // queued.
                if (_messages.Count > 100000)
                    return;

                _messages.Enqueue(new QueuedLogMessage { Verbosity = verbosity, Line = line });
            }
            _pumpEvent.Set();
        }
    }
}
