/*
 * Runs subscriber delegates in strict arrival order on its own background thread, using a single
 * list guarded by _lockHandle. DispatchMessage appends a message and signals
 * _messageAvailableEvent. The thread wakes and drains the list through fetchNextMessage, which
 * clears _dispatcherIsActive when the list is empty. There is no priority split. Dispose only sets
 * the flag and wakes the thread, and it returns without waiting for the thread to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;

namespace nCrunch.Core.Threading
{
    public class ExpressMessageDispatcher : IExpressMessageDispatcher
    {
        private readonly List<PendingDispatcherMessage> _messages;
        private volatile bool _dispatcherIsActive;
        private readonly IThreadFactory _threadFactory;
        private volatile bool _isDisposed;

        public ICoreMessageHandlingMonitor Monitor;

        private readonly AutoResetEvent _messageAvailableEvent = new AutoResetEvent(false);

        private readonly object _lockHandle = new object();

        public ExpressMessageDispatcher()
        {
            _messages = new List<PendingDispatcherMessage>();

            _threadFactory = ServiceLocator.Get<IThreadFactory>();
            LoadTracker = new DispatcherLoadTracker(2);

            var thread = new Thread(() =>
            {
                LoggingHelper.CustomThreadName = "Express";
                processMessages();
            }) { IsBackground = true, Name = "NCrunchExpressDispatcher" };
            thread.Start();
        }

        /// <summary>
        /// Polls every 100 ms until the list is empty. A message already taken off the list may
        /// still be running when this returns.
        /// </summary>
        public void BlockUntilQueueIsEmpty()
        {
            while (true)
            {
                lock (_lockHandle)
                {
                    if (_messages.Count == 0)
                        break;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Messages are always appended at the end, so handlers run in the order they were posted.
        /// Once the dispatcher is disposed, new messages are dropped.
        /// </summary>
        public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
        {
            lock (_lockHandle)
            {
                if (_isDisposed)
                    return;

                _messages.Add(new PendingDispatcherMessage(d, routedEvent));

                _dispatcherIsActive = true;
                _messageAvailableEvent.Set();
            }
        }

        private void processMessages()
        {
            while (!_isDisposed)
            {
                // A single signal may stand for several queued messages, because the inner loop
                // below drains them all.
                _messageAvailableEvent.WaitOne();

                using (new PerformanceCriticalSection("ExpressMessageDispatcher.ProcessMessages", 500))
                    try
                    {
                        LoadTracker.TrackAsBusy();

                        PendingDispatcherMessage msg;
                        while ((msg = fetchNextMessage()) != null)
                        {
                            Monitor?.BeforeDispatch(msg);
                            try
                            {
                                // The subscriber's type name is read once and used for both the
                                // log line and the performance section label.
                                var formattedMethodDeclaringTypeName = msg.Delegate.Method.DeclaringType.Name;

                                if (msg.RoutedEvent.LogDispatchMessages)
                                {
                                    Logger.LogLine("Event {0} is being processed on Express thread with subscriber: {1}.{2}", msg.RoutedEvent, formattedMethodDeclaringTypeName, msg.Delegate.Method.Name);
                                }

                                using (new PerformanceCriticalSection($"Express Event: {msg.RoutedEvent} on {formattedMethodDeclaringTypeName}.{msg.Delegate.Method.Name}", 800))
                                    msg.Dispatch();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // The inner exception is logged when there is one. If logging
                                    // fails, the exception is rethrown, ends processMessages and
                                    // with it the thread.
                                    ServiceLocator.Get<IErrorHandler>().LogException(ex.InnerException ?? ex);
                                }
                                catch
                                {
                                    // No nicely formatted recovery from this one, just blind crash
                                    if (ex.InnerException != null)
                                        throw ex.InnerException;
                                    throw ex;
                                }
                            }
                            finally
                            {
                                Monitor?.AfterDispatch(msg);
                            }
                        }
                    }
                    finally
                    {
                        LoadTracker.TrackAsIdle();
                    }
            }
        }

        private PendingDispatcherMessage fetchNextMessage()
        {
            lock (_lockHandle)
            {
                // An empty list also marks the dispatcher idle, under the same lock
                // DispatchMessage uses to mark it active.
                if (_messages.Count == 0)
                {
                    _dispatcherIsActive = false;
                    return null;
                }

                // Taking index 0 gives first-in, first-out order. RemoveAt(0) shifts every
                // remaining entry.
                var msg = _messages[0];
                _messages.RemoveAt(0);
                return msg;
            }
        }

        /// <summary>
        /// The thread finishes draining whatever is queued before it sees the flag and leaves its
        /// loop.
        /// </summary>
        public void Dispose()
        {
            lock (_lockHandle)
            {
                _isDisposed = true;
                _messageAvailableEvent.Set();
            }
        }

        public bool DispatcherIsActive => _dispatcherIsActive;
        public IDispatcherLoadTracker LoadTracker { get; private set; }
    }
}
