/*
 * Blocking SharedEvent queue guarded by a lock on the queue: each enqueue sets _eventQueued and
 * resets _queueCleared, and a consumer waits on the first, then dequeues. Dispose wakes a waiting
 * consumer and nulls the signal, after which enqueues return 0 and dequeues return null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class SharedEventQueue
    {
        private Queue<SharedEvent> _queue = new Queue<SharedEvent>();
        private ManualResetEvent _eventQueued = new ManualResetEvent(false);
        private ManualResetEvent _queueCleared = new ManualResetEvent(true);

        public int EnqueueEventReturningCount(SharedEvent e)
        {
            lock (_queue)
            {
                if (_eventQueued == null)
                    return 0;

                _queueCleared.Reset();

                _queue.Enqueue(e);
                var depth = _queue.Count;
                _eventQueued.Set();

                return depth;
            }
        }

        public SharedEvent DequeueEvent()
        {
            var eventQueued = _eventQueued;
            if (eventQueued == null)
                return null;

            eventQueued.WaitOne();

            lock (_queue)
            {
                // With two events queued, the first dequeue leaves the signal set; the second sees
                // one left, resets it and marks the queue cleared before taking it.
                if (_queue.Count <= 1)
                {
                    _eventQueued?.Reset();
                    _queueCleared.Set();
                }

                return _queue.Count == 0 ? null : _queue.Dequeue();
            }
        }

        public void Dispose()
        {
            lock (_queue)
            {
                _eventQueued.Set();
                _eventQueued = null;
            }
        }

        public void WaitForQueueToClear()
        {
            _queueCleared.WaitOne();
        }
    }
}
