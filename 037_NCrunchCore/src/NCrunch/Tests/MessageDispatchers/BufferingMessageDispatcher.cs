/*
 * Queues event deliveries in a list under a lock and runs them later, oldest first, when
 * ProcessPendingMessages is called. Each delivery is logged before it runs, and an exception from
 * one is passed to the error handler without stopping the others.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using System;
using System.Collections.Generic;

namespace nCrunch.Tests.MessageDispatchers
{
    public class BufferingMessageDispatcher : IUIMessageDispatcher, IMessageDispatcher, ICoreMessageDispatcher, IDisposable, IExpressMessageDispatcher
    {
        //This class is here to handle message dispatching on the EngineIntegrationTests thread.  Because we aren't using a
        //core WPF thread, we need to manually dispatch events.

        private readonly List<PendingDispatcherMessage> _messages;
        private readonly object _lockHandle = new object();

        public BufferingMessageDispatcher()
        {
            _messages = new List<PendingDispatcherMessage>();
        }

        public void DispatchMessage(Delegate d, RoutedEvent parameter)
        {
            lock (_lockHandle)
            {
                _messages.Add(new PendingDispatcherMessage(d, parameter));
            }
        }

        public bool CheckMessagesExist(Func<RoutedEvent, bool> filter = null)
        {
            return _messages.Count > 0;
        }

        /// <summary>
        /// Blocking until empty, the active flag and load tracking aren't supported here and throw
        /// NotSupportedException.
        /// </summary>
        public void BlockUntilQueueIsEmpty()
        {
            throw new NotSupportedException();
        }

        public bool DispatcherIsActive => throw new NotSupportedException();


        public IDispatcherLoadTracker LoadTracker => throw new NotSupportedException();

        /// <summary>
        /// Runs until the queue is empty, so messages queued by a handler during the loop are also
        /// run in the same call.
        /// </summary>
        public void ProcessPendingMessages()
        {
            while (true)
            {
                try
                {
                    // The lock is held only while removing a message, so other threads can keep
                    // queuing while a handler runs.
                    var message = fetchNextMessage();
                    if (message == null)
                        break;

                    Logger.LogLine("Event {0} is being processed on Test thread with subscriber: {1}.{2}", message.RoutedEvent, message.Delegate.Method.DeclaringType.Name, message.Delegate.Method.Name);

                    message.Dispatch();

                }
                catch (Exception ex)
                {
                    // Reports the inner exception when there is one, otherwise the exception
                    // itself, then carries on with the next message.
                    ServiceLocator.Get<IErrorHandler>().LogException(ex.InnerException ?? ex);
                }
            }
        }

        private PendingDispatcherMessage fetchNextMessage()
        {
            lock (_lockHandle)
            {
                if (_messages.Count == 0)
                    return null;

                // Taking from the front keeps arrival order.
                var result = _messages[0];
                _messages.RemoveAt(0);
                return result;
            }
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
