/*
 * Turns a published event into a blocking request. The constructor subscribes to the response
 * event type, publishes the request, waits up to the timeout, unsubscribes, and then either keeps
 * the Response set by the handler or throws. MakeRequest wraps these steps and returns that
 * Response.
 */
using System;
using System.Threading;

namespace nCrunch.Common.EventPiping
{
    public class EventRequestSynchroniser<TResponseEvent> where TResponseEvent : RoutedEvent
    {
        private AutoResetEvent _responseReceivedEvent;

        public static TResponseEvent MakeRequest(RoutedEvent requestingEvent, int timeout = 16*1000)
        {
            var requester = new EventRequestSynchroniser<TResponseEvent>(requestingEvent, timeout);
            return requester.Response;
        }

        public EventRequestSynchroniser(RoutedEvent requestingEvent, int timeout)
        {
            // The subscription is made before publishing, so a response raised while the request
            // is still being handled is not missed.
            EventRouter.SubscribeTo<TResponseEvent>(handleResponse, EventSubscriptionThread.Core);

            _responseReceivedEvent = new AutoResetEvent(false);
            EventRouter.Publish(requestingEvent);

            bool received = _responseReceivedEvent.WaitOne(timeout);

            EventRouter.UnsubscribeFrom<TResponseEvent>(handleResponse);

            if (!received)
                throw new Exception("Event response timeout");
        }

        private void handleResponse(TResponseEvent e)
        {
            Response = e;
            _responseReceivedEvent.Set();
        }

        public TResponseEvent Response { get; private set; }
    }
}
