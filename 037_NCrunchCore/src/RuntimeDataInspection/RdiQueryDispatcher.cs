/*
 * Runs queued query actions, each on its own thread, with at most as many running at once as the
 * configured processing thread limit. Every finishing query frees its slot and runs another launch
 * check, so pending queries start in the order they were queued.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Threading;
using nCrunch.Core.Settings;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiQueryDispatcher
    {
        private List<Action> _pendingQueries = new List<Action>();
        private List<Action> _executingQueries = new List<Action>();
        private readonly object _lockHandle = new object();

        public void QueueQuery(Action query)
        {
            lock(_lockHandle)
            {
                _pendingQueries.Add(query);
            }

            checkForQueriesToLaunch();
        }

        private void checkForQueriesToLaunch()
        {
            var queriesToLaunch = new List<Action>();

            // The limit is read again on every check, so a changed setting applies to the next
            // launch. A limit of zero or less launches nothing.
            var maxConcurrentQueries = ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

            lock(_lockHandle)
            {
                while (_pendingQueries.Count > 0 && _executingQueries.Count < maxConcurrentQueries)
                {
                    // Queries move to the executing list under the lock before any thread is
                    // created, so concurrent checks cannot launch the same entry twice.
                    queriesToLaunch.Add(_pendingQueries[0]);
                    _executingQueries.Add(_pendingQueries[0]);
                    _pendingQueries.RemoveAt(0);
                }
            }

            foreach (var query in queriesToLaunch)
                ServiceLocator.Get<IThreadFactory>().CreateThread(() => executeQuery(query), "RdiQuery");
        }

        private void executeQuery(Action query)
        {
            // The query is removed from the executing list whether or not it throws, so its slot
            // is always freed.
            try
            {
                query();
            }
            finally
            {
                lock(_lockHandle)
                {
                    _executingQueries.Remove(query);
                }

                checkForQueriesToLaunch();
            }
        }
    }
}
