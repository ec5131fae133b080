/*
 * Adds to IMessageDispatcher: waiting on its queue, a filtered check for queued RoutedEvents,
 * activity state and a load tracker.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Common
{
    public interface ICoreMessageDispatcher : IMessageDispatcher
    {
        void BlockUntilQueueIsEmpty();
        bool CheckMessagesExist(Func<RoutedEvent, bool> filter = null);
        bool DispatcherIsActive { get; }
        IDispatcherLoadTracker LoadTracker { get; }
    }
}
