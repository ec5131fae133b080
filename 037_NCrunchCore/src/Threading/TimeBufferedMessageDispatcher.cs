/*
 * Throttles routed events per event type. The first event of a type is dispatched at once and
 * opens a buffer window of bufferTime milliseconds, and events of that type arriving during the
 * window are held. When the timer fires, the held events are merged in arrival order into the last
 * one, which alone is dispatched. The type's entry is then removed, so the next event opens a new
 * window. All state sits under a lock on the dictionary.
 */
namespace nCrunch.Core.Threading
{
    using Common;
    using Common.Containers;
    using Common.EventPiping;
    using System;
    using System.Collections.Generic;

    public class TimeBufferedMessageDispatcher
    {
        private readonly ITimerFactory _timerFactory;

        /// <summary>
        /// An entry exists only while its type's window is open; the list holds the events received
        /// after the first.
        /// </summary>
        private readonly IDictionary<Type, IList<BufferedEvent>> _bufferedEvents = new Dictionary<Type, IList<BufferedEvent>>();

        // MARK: - Constructor/Destructor

        public TimeBufferedMessageDispatcher()
        {
            _timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        // MARK: - Methods

        public void DispatchMessage(Delegate messageAction, RoutedEvent routedEvent, int bufferTime, IMessageDispatcher underlyingDispatcher)
        {
            lock (_bufferedEvents)
            {
                var bufferedEventsForType = _bufferedEvents.TryGet(routedEvent.GetType());
                if (bufferedEventsForType == null)
                {
                    bufferedEventsForType = new List<BufferedEvent>();
                    _bufferedEvents.Add(routedEvent.GetType(), bufferedEventsForType);

                    _timerFactory.InvokeTimedAction(new TimeSpan(0, 0, 0, 0, bufferTime), () => publishBufferedEventAndClearBuffer(routedEvent.GetType()));

                    // The event that opens the window is marked as not bufferable and dispatched
                    // immediately.
                    routedEvent.CanBeBuffered = false;

                    underlyingDispatcher.DispatchMessage(messageAction, routedEvent);
                }
                else
                {
                    var bufferedEvent = new BufferedEvent {RoutedEvent = routedEvent, Dispatcher = underlyingDispatcher, MessageAction = messageAction};
                    bufferedEventsForType.Add(bufferedEvent);
                }
            }
        }

        private void publishBufferedEventAndClearBuffer(Type eventType)
        {
            BufferedEvent bufferedEvent;
            lock (_bufferedEvents)
            {
                var bufferedEventsForType = _bufferedEvents[eventType];
                _bufferedEvents.Remove(eventType);

                if (bufferedEventsForType.Count == 0)
                    return;

                // Each event takes in data from the one before it, so with held events A, B and C,
                // B takes A's data and C then takes B's, leaving C carrying all three.
                for (int index = 1; index < bufferedEventsForType.Count; index++)
                {
                    bufferedEventsForType[index].RoutedEvent.MergeDataFrom(bufferedEventsForType[index - 1].RoutedEvent);
                }

                bufferedEvent = bufferedEventsForType[bufferedEventsForType.Count - 1];
                bufferedEvent.RoutedEvent.CanBeBuffered = false;
            }

            // Dispatch happens outside the lock, through the dispatcher supplied with the last
            // held event.
            bufferedEvent.Dispatcher.DispatchMessage(bufferedEvent.MessageAction, bufferedEvent.RoutedEvent);
        }

        private class BufferedEvent
        {
            public RoutedEvent RoutedEvent;
            public IMessageDispatcher Dispatcher;
            public Delegate MessageAction;
        }
    }
}
