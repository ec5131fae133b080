/*
 * Runs event subscriber delegates in FIFO order on a single thread that it starts itself, serving
 * as the UI dispatcher. DispatchMessage enqueues under a lock on the queue and signals an
 * auto-reset event. The loop then wakes, dequeues until the queue is empty, and waits again.
 * Dispose sets the exit flag and signals the event, so the loop ends once it has finished
 * draining.
 */
using nCrunch.Common.EventPiping;
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Threading
{
    public class LoopingUIMessageDispatcher : IUIMessageDispatcher
    {
        private Queue<PendingDispatcherMessage> _queuedMessages = new Queue<PendingDispatcherMessage>();
        private AutoResetEvent _messagesInQueueEvent = new AutoResetEvent(false);
        private volatile bool _exitFlag = false;

        public LoopingUIMessageDispatcher()
        {
            // This thread is not marked as a background thread, so it keeps the process running
            // until Dispose lets the loop end.
            var dispatcherThread = new Thread(messageProcessingLoop);
            dispatcherThread.Start();
        }

        private void messageProcessingLoop()
        {
            while (!_exitFlag)
            {
                _messagesInQueueEvent.WaitOne();

                // The loop drains the whole queue on each wake because several Sets of the
                // auto-reset event before a wait count as only one.
                while (_queuedMessages.Count > 0)
                {
                    PendingDispatcherMessage msg;

                    lock (_queuedMessages)
                    {
                        msg = _queuedMessages.Dequeue();
                    }

                    if (msg.RoutedEvent.LogDispatchMessages)
                        Logger.LogLine("Event {0} is being processed on UI thread with subscriber: {1}.{2}",
                            msg.RoutedEvent,
                            msg.Delegate.Method.DeclaringType.Name,
                            msg.Delegate.Method.Name);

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
            
            // Signalled after the lock is released. The loop takes whatever is queued by the time
            // it wakes.
            _messagesInQueueEvent.Set();
        }
        
        public void Dispose()
        {
            _exitFlag = true;
            _messagesInQueueEvent.Set();
        }
    }
}
