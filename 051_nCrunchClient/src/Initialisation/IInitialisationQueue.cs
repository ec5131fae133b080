/*
 * Queues initialisation tasks, lets callers block until the queue is clear, and tracks total
 * initialisation time.
 */
using System;

namespace nCrunch.Client.Initialisation
{
    public interface IInitialisationQueue
    {
        void AddTask(InitQueueTask task);
        void WaitUntilQueueIsClear();
        TimeSpan TotalInitialisationTime { get; }
        void MarkInitialisationTime();
    }
}
