/*
 * Runs subscriber delegates first-in, first-out on a thread it creates itself, with a Queue locked
 * on the queue object and an AutoResetEvent that wakes the loop. DispatchMessage enqueues under
 * the lock and then signals. The loop drains the queue, logs and swallows each handler's
 * exception, and exits once Dispose has set _exitFlag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Threading
{
    public class LoopingUIMessageDispatcher : IUIMessageDispatcher
    {
        private volatile bool _exitFlag = false;
        private Queue<PendingDispatcherMessage> _queuedMessages = new Queue<PendingDispatcherMessage>();
        private AutoResetEvent _messagesInQueueEvent = new AutoResetEvent(false);

        public LoopingUIMessageDispatcher()
        {
            // IsBackground is not set, so this thread keeps the process alive until Dispose lets
            // the loop exit.
            var backgroundThread = new Thread(messageProcessingLoop);
            backgroundThread.Start();
        }

        private void messageProcessingLoop()
        {
            while (!_exitFlag)
            {
                _messagesInQueueEvent.WaitOne();

                // Count is read outside the lock. Only this thread dequeues, so a nonzero count
                // cannot fall to zero before the Dequeue.
                while (_queuedMessages.Count > 0)
                {
                    PendingDispatcherMessage msg;
                    lock (_queuedMessages)
                    {
                        msg = _queuedMessages.Dequeue();
                    }
                    if (msg.RoutedEvent.LogDispatchMessages)
                    {
                        Logger.LogLine("Event {0} is being processed on UI thread with subscriber: {1}.{2}", msg.RoutedEvent, msg.Delegate.Method.DeclaringType.Name, msg.Delegate.Method.Name);
                    }
                    // An exception from a subscriber is caught and logged here, so the loop
                    // thread keeps running.
                    try
                    {
                        msg.Dispatch();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogLine("Exception while dispatching event {0}: {1}", msg.RoutedEvent, ex);
                    }
                }
            }
        }

        public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
        {
            lock (_queuedMessages)
            {
                _queuedMessages.Enqueue(new PendingDispatcherMessage(d, routedEvent));
            }

            _messagesInQueueEvent.Set();
        }

        public void Dispose()
        {
            // Messages still queued when this is called are drained before the loop checks the
            // flag again.
            _exitFlag = true;
            _messagesInQueueEvent.Set();
        }
    }
}
