/*
 * Passes a handler delegate together with its RoutedEvent to a dispatcher.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common
{
    public interface IMessageDispatcher
    {
        void DispatchMessage(Delegate d, RoutedEvent routedEvent);
    }
}
