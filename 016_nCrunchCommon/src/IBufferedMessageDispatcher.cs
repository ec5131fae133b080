/*
 * Declares dispatch of a delegate for a routed event with a buffer time.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common
{
    public interface IBufferedMessageDispatcher
    {
        void DispatchMessage(Delegate d, RoutedEvent routedEvent, int bufferTime);
    }
}
