/*
 * Runs each dispatched delegate at once on the caller's thread, passing the routed event as its
 * single argument. Both DispatchMessage overloads behave the same way, with no queueing.
 */
using System;

namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// A message dispatcher that takes raw framework messages and synchronously dispatches them to whichever thread they were called from
    /// </summary>
    public class SynchronousMessageDispatcher : IUIMessageDispatcher, IMessageDispatcher, ICoreMessageDispatcher, IDisposable, IExpressMessageDispatcher
    {
        public void DispatchMessage(Delegate d, RoutedEvent parameter)
        {
            // DynamicInvoke binds the argument at run time, so a delegate whose signature does not
            // accept one RoutedEvent fails only when called. Exceptions from the handler come back
            // wrapped in TargetInvocationException.
            d.DynamicInvoke(parameter);
        }

        public Boolean CheckMessagesExist(Func<RoutedEvent, bool> filter = null)
        {
            throw new NotImplementedException();
        }

        public void BlockUntilQueueIsEmpty()
        {
            throw new NotImplementedException();
        }

        public Boolean DispatcherIsActive
        {
            get { throw new NotImplementedException(); }
        }

        public IDispatcherLoadTracker LoadTracker
        {
            get { throw new NotImplementedException(); }
        }

        public void DispatchMessage(Delegate d, RoutedEvent routedEvent, int bufferTime, IMessageDispatcher underlyingDispatcher)
        {
            // The bufferTime and underlyingDispatcher arguments are not used, so no delay or
            // forwarding happens.
            d.DynamicInvoke(routedEvent);
        }

        public void Dispose()
        {
        }
    }
}
