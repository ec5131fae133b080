/*
 * Runs event subscriber delegates one at a time, in arrival order, on a dedicated background
 * thread. DispatchMessage appends to a list under a lock and signals an auto-reset event. The
 * thread then wakes, drains the list through fetchNextMessage, and marks the load tracker busy for
 * the drain and idle afterwards. DispatcherIsActive is true from the moment a message is queued
 * until a fetch finds the list empty. Dispose stops new messages being accepted and wakes the
 * thread so that it can exit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;

namespace nCrunch.Core.Threading
{
    public class ExpressMessageDispatcher : IExpressMessageDispatcher
    {
        /// <summary>
        /// Guarded by _lockHandle. Index 0 is the oldest message, so messages leave in the order
        /// they arrived.
        /// </summary>
        private readonly List<PendingDispatcherMessage> _messages;
        private readonly object _lockHandle = new object();
        private AutoResetEvent _messageAvailableEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set true on every enqueue and cleared only when a fetch finds the list empty, under the
        /// same lock, so it stays true while messages wait or are being drained.
        /// </summary>
        private volatile bool _dispatcherIsActive;
        private readonly IThreadFactory _threadFactory;
        private volatile bool _isDisposed;

        public ICoreMessageHandlingMonitor Monitor;

        public ExpressMessageDispatcher()
        {
            _messages = new List<PendingDispatcherMessage>();
            _threadFactory = ServiceLocator.Get<IThreadFactory>();

            LoadTracker = new DispatcherLoadTracker(2);

            var thread = new Thread(() =>
            {
                LoggingHelper.CustomThreadName = "Express";
                processMessages();
            }) { IsBackground = true, Name = "NCrunchExpressDispatcher"};
            thread.Start();
        }

        /// <summary>
        /// Polls every 100 ms rather than waiting on a signal. It returns as soon as the list is
        /// empty, which can happen while the last fetched message is still being dispatched.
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

        public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
        {
            lock (_lockHandle)
            {
                // After Dispose, new messages are dropped without any error.
                if (_isDisposed)
                    return;

                _messages.Add(new PendingDispatcherMessage(d, routedEvent));
                _dispatcherIsActive = true;
                // The event is auto-reset, so several Sets before the thread wakes collapse into
                // one wake-up. That is enough because each wake drains every queued message.
                _messageAvailableEvent.Set();
            }
        }

        private void processMessages()
        {
            while (!_isDisposed)
            {
                // Dispose also signals this event, so a waiting thread wakes and reaches the
                // _isDisposed check.
                _messageAvailableEvent.WaitOne();

                using (new PerformanceCriticalSection("ExpressMessageDispatcher.ProcessMessages", 500))
                {
                    try
                    {
                        LoadTracker.TrackAsBusy();

                        PendingDispatcherMessage message;

                        // Each message is taken under the lock separately, so DispatchMessage can
                        // add messages while a subscriber runs, and those are picked up in the
                        // same drain.
                        while ((message = fetchNextMessage()) != null)
                        {
                            Monitor?.BeforeDispatch(message);

                            try
                            {
                                if (message.RoutedEvent.LogDispatchMessages)
                                    Logger.LogLine(
                                        "Event {0} is being processed on Express thread with subscriber: {1}.{2}",
                                        message.RoutedEvent, message.Delegate.Method.DeclaringType.Name,
                                            message.Delegate.Method.Name);

                                using (new PerformanceCriticalSection($"Express Event: {message.RoutedEvent} on {message.Delegate.Method.DeclaringType.Name}.{message.Delegate.Method.Name}", 800))
                                    message.Dispatch();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // The inner exception is reported when there is one, so a
                                    // wrapping exception does not hide the subscriber's own error.
                                    ServiceLocator.Get<IErrorHandler>().LogException(ex.InnerException ?? ex);
                                }
                                catch
                                {
                                    // If reporting the error fails, the original error is rethrown
                                    // out of processMessages. The finally blocks still call
                                    // AfterDispatch and TrackAsIdle first.
                                    if (ex.InnerException != null)
                                        throw ex.InnerException;
                                    throw ex;
                                }
                            }
                            finally
                            {
                                // Runs whether dispatch succeeded or threw, so every
                                // BeforeDispatch is paired with an AfterDispatch.
                                Monitor?.AfterDispatch(message);
                            }
                        }
                    }
                    finally
                    {
                        LoadTracker.TrackAsIdle();
                    }
                }
            }
        }

        private PendingDispatcherMessage fetchNextMessage()
        {
            lock (_lockHandle)
            {
                if (_messages.Count == 0)
                {
                    // Cleared inside the same lock as the emptiness check. A concurrent
                    // DispatchMessage either adds its message before this check or sets the flag
                    // true again afterwards.
                    _dispatcherIsActive = false;
                    return null;
                }

                var message = _messages[0];
                _messages.RemoveAt(0);
                return message;
            }
        }

        /// <summary>
        /// Messages already queued are still dispatched: the woken thread drains the list first,
        /// and only then does the loop condition see the disposed flag.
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
