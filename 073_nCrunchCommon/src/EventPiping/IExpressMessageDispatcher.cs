using System;

namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// Dispatches express events on their own queue, so they are not held up behind the core
    /// thread's work.
    /// </summary>
    public interface IExpressMessageDispatcher : IMessageDispatcher, IDisposable
    {
        void BlockUntilQueueIsEmpty();

        bool DispatcherIsActive { get; }

        IDispatcherLoadTracker LoadTracker { get; }
    }
}
