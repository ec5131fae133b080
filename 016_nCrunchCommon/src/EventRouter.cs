/*
 * Routes published events to handlers through one static router instance: the static methods
 * forward to instance methods, which keep two handler tables under a single lock. Unbuffered
 * subscriptions are stored by event type and optional key in priority order, and subscribe-to-all
 * handlers go in a separate list. Subscriptions with a buffering time are handed to a buffered
 * subscription object instead. Publishing copies the matching handlers while holding the lock,
 * then hands each handler and the event to the message dispatcher for that handler's thread. Reset
 * swaps in a fresh instance, which drops every subscription held in these tables.
 */
namespace nCrunch.Common.EventPiping
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Linq;
    using System.Threading;
    using nCrunch.Common.Logging;

    public partial class EventRouter
    {
        /// <summary>
        /// Counts logged dispatches per event type. Counting only happens once something assigns a
        /// dictionary here, and the dictionary itself serves as the lock. Being static, it survives
        /// Reset.
        /// </summary>
        public static Dictionary<Type, uint> LoggedEventPublishedCountsByType;

        /// <summary>
        /// Replaced wholesale by Reset. Every static entry point reads this field on each call, so
        /// all of them switch to the new router at once.
        /// </summary>
        private static EventRouter instance = new EventRouter();

        /// <summary>
        /// Guards both subscriber tables. Publishing copies handlers out while holding it, so
        /// handlers run without it.
        /// </summary>
        private readonly object sync = new object();
        private readonly IDictionary<SubscriberKey, List<Subscriber>> subscribers = new Dictionary<SubscriberKey, List<Subscriber>>();
        private readonly List<Subscriber> globalSubscribers = new List<Subscriber>();
        private readonly LazyLoadThreadSafeProperty<ILogger> logger = new LazyLoadThreadSafeProperty<ILogger>();
        private readonly LazyLoadThreadSafeProperty<IUIMessageDispatcher> uiThreadMessageDispatcher = new LazyLoadThreadSafeProperty<IUIMessageDispatcher>();
        private readonly LazyLoadThreadSafeProperty<ICoreMessageDispatcher> coreThreadMessageDispatcher = new LazyLoadThreadSafeProperty<ICoreMessageDispatcher>();

        public static void ResetMessageDispatchers()
        {
            instance.ResetMessageDispatchersImpl();
        }

        public static void ResetLogger()
        {
            instance.ResetLoggerImpl();
        }

        private void ResetLoggerImpl()
        {
            logger.Reset();
        }

        private void ResetMessageDispatchersImpl()
        {
            uiThreadMessageDispatcher.Reset();
            coreThreadMessageDispatcher.Reset();
        }

        /// <summary>
        /// Subscribers of one key run in ascending priority order. targetSettingId, subscriberKey,
        /// filterKey, requestedForActivityId and documentFilePath are other callers' names for the key, and the three
        /// delays other names for the buffering time.
        /// </summary>
        public static void SubscribeTo<T>(Action<T> eventHandler, EventSubscriptionThread thread = EventSubscriptionThread.CoreThread, object key = null, int bufferTime = 0,
            int priority = 0, object targetSettingId = null, object subscriberKey = null, object filterKey = null, object requestedForActivityId = null,
            int delayMilliseconds = 0, int throttleDelayInMilliseconds = 0, int queuedEventDelayInMilliseconds = 0, object documentFilePath = null) where T : RoutedEvent
        {
            // The first non-null alias wins, in this order. For example, key null and filterKey
            // "x" gives key "x".
            key = key ?? targetSettingId ?? subscriberKey ?? filterKey ?? requestedForActivityId ?? documentFilePath;
            // The largest of the four delays is used. For example, bufferTime 0, delayMilliseconds
            // 200 and throttleDelayInMilliseconds 50 give 200. If all four are zero, the
            // subscription takes the unbuffered path.
            bufferTime = Math.Max(Math.Max(bufferTime, delayMilliseconds), Math.Max(throttleDelayInMilliseconds, queuedEventDelayInMilliseconds));
            instance.SubscribeToImpl(eventHandler, thread, key, bufferTime, priority);
        }

        /// <summary>
        /// Subscribes on the core thread to the events carrying the given key.
        /// </summary>
        public static void SubscribeTo<T>(Action<T> eventHandler, object key) where T : RoutedEvent
        {
            instance.SubscribeToImpl(eventHandler, EventSubscriptionThread.CoreThread, key, 0, 0);
        }

        public static void UnsubscribeFrom<T>(Action<T> eventHandler, object key = null, object targetSettingId = null) where T : RoutedEvent
        {
            instance.UnsubscribeFromImpl(eventHandler, key ?? targetSettingId);
        }

        public static void SubscribeToAll(Action<RoutedEvent> eventHandler, EventSubscriptionThread thread = EventSubscriptionThread.CoreThread)
        {
            instance.SubscribeToAllImpl(eventHandler, thread);
        }

        public static void UnsubscribeFromAll(Action<RoutedEvent> eventHandler)
        {
            instance.UnsubscribeFromAllImpl(eventHandler);
        }

        private void UnsubscribeFromImpl<T>(Action<T> eventHandler, object key) where T : RoutedEvent
        {
            lock (sync)
            {
                var subscriberKey = new SubscriberKey(typeof(T), key);
                if (subscribers.TryGetValue(subscriberKey, out var subscriberList))
                {
                    // Matches on target reference and method rather than delegate identity. A
                    // newly created delegate for the same instance method therefore removes the
                    // earlier one, along with any duplicates. An emptied list stays in the table.
                    subscriberList.RemoveAll(subscriber => ReferenceEquals(subscriber.EventHandler.Target, eventHandler.Target) && subscriber.EventHandler.Method == eventHandler.Method);
                }
            }
        }

        private void SubscribeToAllImpl(Action<RoutedEvent> eventHandler, EventSubscriptionThread thread)
        {
            lock (sync)
            {
                globalSubscribers.Add(new Subscriber
                {
                    EventHandler = eventHandler,
                    Thread = thread
                });
            }
        }

        private void UnsubscribeFromAllImpl(Action<RoutedEvent> eventHandler)
        {
            lock (sync)
            {
                globalSubscribers.RemoveAll(subscriber => subscriber.EventHandler == eventHandler);
            }
        }

        private void SubscribeToImpl<T>(Action<T> eventHandler, EventSubscriptionThread thread, object key, int bufferTime, int priority) where T : RoutedEvent
        {
            // Buffered subscriptions never enter the subscribers table, so neither priority
            // ordering nor GetBugReportData sees them.
            if (bufferTime > 0)
            {
                new BufferedEventSubscription<T>(eventHandler, thread, key, bufferTime, GetMessageDispatcherForEventSubscriptionThread(thread));
            }
            else
            {
                lock (sync)
                {
                    var subscriberKey = new SubscriberKey(typeof(T), key);
                    if (!subscribers.TryGetValue(subscriberKey, out var subscriberList))
                    {
                        subscriberList = new List<Subscriber>();
                        subscribers.Add(subscriberKey, subscriberList);
                    }

                    // Inserts after the last subscriber whose priority is at most the new one.
                    // This keeps the list ascending, with equal priorities in subscription order.
                    // For example, priorities [0, 5, 10] plus a new 5: the last index with
                    // priority <= 5 is 1, so the new subscriber goes in at 2. On an empty list,
                    // FindLastIndex returns -1 and the insert lands at 0.
                    subscriberList.Insert(subscriberList.FindLastIndex(s => s.Priority <= priority) + 1, new Subscriber
                    {
                        EventHandler = eventHandler,
                        Thread = thread,
                        Priority = priority
                    });
                }
            }
        }

        public static void Reset()
        {
            instance = new EventRouter();
        }

        public static void Publish(RoutedEvent routedEvent)
        {
            instance.PublishImpl(routedEvent);
        }

        public static string GetBugReportData()
        {
            return instance.GetBugReportDataImpl();
        }

        private string GetBugReportDataImpl()
        {
            var buffer = new StringBuilder();
            lock (sync)
            {
                foreach (var subscriberGroup in subscribers)
                {
                    // Reports only the keyed and unkeyed table, not the global handlers. Each line
                    // reads like "Type@Method on Thread with priority N", with <static> for
                    // handlers that have no target.
                    buffer.AppendLine(subscriberGroup.Key + " => ");
                    foreach (var subscriber in subscriberGroup.Value)
                    {
                        buffer.AppendLine(string.Format("  {0}@{1} on {2} with priority {3}",
                            subscriber.EventHandler.Target == null ? "<static>" : subscriber.EventHandler.Target.GetType().FullName,
                            subscriber.EventHandler.Method.Name,
                            subscriber.Thread,
                            subscriber.Priority));
                    }
                }
            }

            return buffer.ToString();
        }

        private IList<Subscriber> GetSubscribers(Type eventType, object key)
        {
            // Takes no lock of its own, so callers must hold sync. It returns the live list, which
            // must be copied before the lock is released.
            return subscribers.TryGetValue(new SubscriberKey(eventType, key), out var eventHandlers) ? eventHandlers : new Subscriber[0];
        }
        
        private IEnumerable<Subscriber> GetAllSubscribers(Type eventType, object key)
        {
            var eventSubscribers = new Subscriber[0].AsEnumerable();

            lock (sync)
            {
                // Dispatch order is handlers for the event's exact key, then handlers subscribed
                // with no key, then global handlers. An event keyed "A" reaches both (type, "A")
                // and (type, null) subscribers. An event with a null key skips this lookup, so
                // null-key handlers are not listed twice.
                if (key != null)
                    eventSubscribers = eventSubscribers.Concat(GetSubscribers(eventType, key));

                eventSubscribers = eventSubscribers.Concat(GetSubscribers(eventType, null));

                if (globalSubscribers.Count > 0)
                    eventSubscribers = eventSubscribers.Concat(globalSubscribers);

                // ToArray runs the lazy Concat chain while the lock is still held. Handlers can
                // then subscribe or unsubscribe during dispatch without affecting the loop over
                // this copy.
                return eventSubscribers.ToArray();
            }
        }

        private void PublishImpl(RoutedEvent routedEvent)
        {
            if (routedEvent.LogDispatchMessages && logger.Reference != null)
                logger.Reference.LogLine("Publishing: " + routedEvent);
            
            try
            {
                foreach (var subscriber in GetAllSubscribers(routedEvent.GetType(), routedEvent.Key))
                {
                    if (routedEvent.LogDispatchMessages && subscriber.LogDispatchMessages)
                    {
                        if (logger.Reference != null)
                        {
                            // The counter moves only when the event and the subscriber both log
                            // dispatches, a logger is present and the counts dictionary is
                            // assigned. It therefore counts logged dispatches, not all publishes.
                            if (LoggedEventPublishedCountsByType != null)
                                IncrementPublishedTypeCounter(routedEvent.GetType());
                            logger.Reference.LogLine("Dispatching: " + routedEvent + " to " + subscriber.Thread + " with priority " + subscriber.Priority + " for " + subscriber.EventHandler.Method.DeclaringType.Name + "." + subscriber.EventHandler.Method.Name);
                        }
                    }

                    GetMessageDispatcherForEventSubscriptionThread(subscriber.Thread).DispatchMessage(subscriber.EventHandler, routedEvent);
                }
            }
            catch (Exception ex)
            {
                // The first exception from any subscriber's dispatch ends the loop, so later
                // subscribers in the copy get nothing for this event. One level of InnerException
                // is unwrapped before reporting.
                if (ex.InnerException != null)
                    ex = ex.InnerException;

                try
                {
                    var errorHandler = ServiceLocator.Get<IErrorHandler>();
                    errorHandler.LogException(ex, ErrorCategory.Internal, null);
                }
                catch
                {
                    // If looking up or calling the error handler fails, the event's error is
                    // printed. The bare throw then rethrows the error handler's own exception,
                    // since it belongs to the inner catch.
                    Console.WriteLine(ex);
                    throw;
                }
            }
        }

        private void IncrementPublishedTypeCounter(Type routedEventType)
        {
            lock (LoggedEventPublishedCountsByType)
            {
                // A type seen for the first time starts at 0 and is stored as 1.
                if (!LoggedEventPublishedCountsByType.TryGetValue(routedEventType, out var count))
                    count = 0;

                LoggedEventPublishedCountsByType[routedEventType] = count + 1;
            }
        }

        private IMessageDispatcher GetMessageDispatcherForEventSubscriptionThread(EventSubscriptionThread eventSubscriptionThread)
        {
            switch (eventSubscriptionThread)
            {
                case EventSubscriptionThread.UIThread:
                    return uiThreadMessageDispatcher.Reference;

                case EventSubscriptionThread.CoreThread:
                    return coreThreadMessageDispatcher.Reference;

                default:
                    return getMessageDispatcherForOtherThread(eventSubscriptionThread);
            }
        }

        /// <summary>
        /// Stores handlers as Delegate so that typed Action&lt;T&gt; handlers and
        /// Action&lt;RoutedEvent&gt; global handlers share one list type. Priority is set only for
        /// keyed subscriptions.
        /// </summary>
        private sealed class Subscriber
        {
            public Delegate EventHandler;
            public EventSubscriptionThread Thread;
            public int Priority;
            public bool LogDispatchMessages = true;
        }
    }
}
