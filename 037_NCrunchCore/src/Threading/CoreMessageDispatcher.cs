/*
 * Runs event subscriber delegates on one dedicated background thread, taking messages from two
 * lists that share _lockHandle. DispatchMessage adds a message and signals _messageAvailableEvent.
 * The thread then wakes and drains both lists through fetchNextMessage, which always takes
 * high-priority messages before low-priority ones. Dispose marks the dispatcher disposed, wakes
 * the thread and blocks until the loop ends and sets _dispatcherThreadTerminatedEvent.
 * _dispatcherIsActive is set and cleared under the same lock, so it reads true whenever a message
 * is waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core.Events;

namespace nCrunch.Core.Threading
{
    public class CoreMessageDispatcher : ICoreMessageDispatcher
    {
        private const string _coreThreadName = "Core";

        private readonly List<PendingDispatcherMessage> _lowPriorityMessages;
        private readonly List<PendingDispatcherMessage> _highPriorityMessages;
        private volatile bool _dispatcherIsActive;
        private readonly IThreadFactory _threadFactory;
        private volatile bool _isDisposed;

        public ICoreMessageHandlingMonitor Monitor;

        private AutoResetEvent _messageAvailableEvent = new AutoResetEvent(false);
        private ManualResetEvent _dispatcherThreadTerminatedEvent = new ManualResetEvent(false);

        private readonly object _lockHandle = new object();

        public CoreMessageDispatcher()
        {
            _lowPriorityMessages = new List<PendingDispatcherMessage>();
            _highPriorityMessages = new List<PendingDispatcherMessage>();

            _threadFactory = ServiceLocator.Get<IThreadFactory>();
            LoadTracker = new DispatcherLoadTracker(2);

            EventRouter.SubscribeTo<ShuttingDownEvent>(x => { });

            var thread = new Thread(() =>
            {
                LoggingHelper.CustomThreadName = _coreThreadName;
                processMessages();
            }) { IsBackground = true, Name = "NCrunchCoreDispatcher" };
            thread.Start();
        }

        /// <summary>
        /// Polls every 100 ms until both lists are empty. fetchNextMessage removes a message before
        /// it runs, so this can return while that last message is still running.
        /// </summary>
        public void BlockUntilQueueIsEmpty()
        {
            while (true)
            {
                lock (_lockHandle)
                {
                    if (_lowPriorityMessages.Count == 0 && _highPriorityMessages.Count == 0)
                        break;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A null filter asks whether any message is queued at all. Otherwise each queued
        /// RoutedEvent is tested, the low-priority list first.
        /// </summary>
        public bool CheckMessagesExist(Func<RoutedEvent, bool> filter = null)
        {
            lock (_lockHandle)
            {
                if (filter == null)
                    return _lowPriorityMessages.Count > 0 || _highPriorityMessages.Count > 0;

                return _lowPriorityMessages.Any(m => filter(m.RoutedEvent)) || _highPriorityMessages.Any(m => filter(m.RoutedEvent));
            }
        }

        public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
        {
            lock (_lockHandle)
            {
                // After Dispose nothing more is queued, and the message is silently dropped.
                if (_isDisposed)
                    return;

                // A message goes to the high-priority list only when the posting code sees the
                // same CustomThreadName that the dispatcher thread sets for itself and the event
                // is not marked low priority. Everything else goes to the low-priority list.
                if (LoggingHelper.CustomThreadName == _coreThreadName && !routedEvent.IsLowPriority)
                    _highPriorityMessages.Add(new PendingDispatcherMessage(d, routedEvent));
                else
                    _lowPriorityMessages.Add(new PendingDispatcherMessage(d, routedEvent));

                // The flag is set under the lock that fetchNextMessage holds when it clears it, so
                // a new message can never be left waiting with the flag false.
                _dispatcherIsActive = true;
                _messageAvailableEvent.Set();
            }
        }

        private void processMessages()
        {
            while (!_isDisposed)
            {
                // Several DispatchMessage calls before the thread wakes collapse into one signal
                // of the AutoResetEvent. That is enough because the inner loop drains every queued
                // message.
                _messageAvailableEvent.WaitOne();

                using (new PerformanceCriticalSection("CoreMessageDispatcher.ProcessMessages", 2000))
                    try
                    {
                        LoadTracker.TrackAsBusy();

                        PendingDispatcherMessage msg;
                        // The loop runs until fetchNextMessage finds both lists empty, and that
                        // call also clears _dispatcherIsActive.
                        while ((msg = fetchNextMessage()) != null)
                        {
                            Monitor?.BeforeDispatch(msg);
                            try
                            {
                                if (msg.RoutedEvent.LogDispatchMessages)
                                    Logger.LogLine("Event {0} is being processed on Core thread with subscriber: {1}.{2}", msg.RoutedEvent, msg.Delegate.Method.DeclaringType.Name, msg.Delegate.Method.Name);

                                using (new PerformanceCriticalSection($"Core Event: {msg.RoutedEvent} on {msg.Delegate.Method.DeclaringType.Name}.{msg.Delegate.Method.Name}", 800))
                                    msg.Dispatch();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // The inner exception is logged when there is one. If the
                                    // error handler itself throws, the original exception is
                                    // rethrown, leaves processMessages and ends the dispatcher
                                    // thread.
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

            // Dispose blocks on this event, so it is set only after the loop has seen _isDisposed.
            _dispatcherThreadTerminatedEvent.Set();
        }

        private PendingDispatcherMessage fetchNextMessage()
        {
            lock (_lockHandle)
            {
                if (_lowPriorityMessages.Count == 0 && _highPriorityMessages.Count == 0)
                {
                    _dispatcherIsActive = false;
                    return null;
                }

                // High-priority messages always come first. Each list is taken oldest first, so
                // low-priority messages wait while high-priority ones keep arriving.
                if (_highPriorityMessages.Count > 0)
                {
                    var msg = _highPriorityMessages[0];
                    _highPriorityMessages.RemoveAt(0);
                    return msg;
                }
                else
                {
                    var msg = _lowPriorityMessages[0];
                    _lowPriorityMessages.RemoveAt(0);
                    return msg;
                }
            }
        }

        /// <summary>
        /// Dispose must not be called from a handler running on the dispatcher thread, because it
        /// waits for that thread to leave its loop. Messages queued before the call are still
        /// drained first.
        /// </summary>
        public void Dispose()
        {
            lock (_lockHandle)
            {
                _isDisposed = true;
                _messageAvailableEvent.Set();
            }

            _dispatcherThreadTerminatedEvent.WaitOne();
        }

        public bool DispatcherIsActive => _dispatcherIsActive;
        public IDispatcherLoadTracker LoadTracker { get; private set; }
    }
}
