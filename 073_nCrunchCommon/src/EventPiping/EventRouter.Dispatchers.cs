using System;
using System.Threading;

namespace nCrunch.Common.EventPiping
{
    public partial class EventRouter
    {
        private readonly LazyLoadThreadSafeProperty<IExpressMessageDispatcher> expressMessageDispatcher = new LazyLoadThreadSafeProperty<IExpressMessageDispatcher>();
        private readonly IMessageDispatcher synchronousMessageDispatcher = new SynchronousMessageDispatcher();
        private readonly IMessageDispatcher threadPoolMessageDispatcher = new ThreadPoolMessageDispatcher();

        /// <summary>
        /// Subscribes to every event; with logDispatchMessages off, dispatches to this handler are
        /// left out of the log, for handlers (such as the event pipe) that see every event.
        /// </summary>
        public static void SubscribeToAll(Action<RoutedEvent> eventHandler, EventSubscriptionThread thread, bool logDispatchMessages)
        {
            lock (instance.sync)
            {
                instance.globalSubscribers.Add(new Subscriber
                {
                    EventHandler = eventHandler,
                    Thread = thread,
                    LogDispatchMessages = logDispatchMessages
                });
            }
        }

        private IMessageDispatcher getMessageDispatcherForOtherThread(EventSubscriptionThread eventSubscriptionThread)
        {
            switch (eventSubscriptionThread)
            {
                case EventSubscriptionThread.Current:
                    return synchronousMessageDispatcher;

                case EventSubscriptionThread.ThreadPool:
                    return threadPoolMessageDispatcher;

                case EventSubscriptionThread.ExpressWorker:
                    return expressMessageDispatcher.Reference;

                default:
                    throw new ApplicationException("Unknown EventSubscriptionThread " + eventSubscriptionThread);
            }
        }

        /// <summary>
        /// Runs each handler on a thread pool thread, so the publisher does not wait for it.
        /// </summary>
        private sealed class ThreadPoolMessageDispatcher : IMessageDispatcher
        {
            public void DispatchMessage(Delegate d, RoutedEvent routedEvent)
            {
                var message = new PendingDispatcherMessage(d, routedEvent);
                ThreadPool.QueueUserWorkItem(_ => ErrorHandler.DoWithErrorHandling(message.Dispatch));
            }
        }
    }
}
