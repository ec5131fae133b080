/*
 * Runs queued query actions on their own threads, with no more running at once than the
 * MaxNumberOfProcessingThreads setting. Queueing and each completion both call
 * checkForQueriesToLaunch, which moves pending actions to the executing list in queue order. The
 * two lists are shared, guarded by one lock, and the threads are created after that lock is
 * released.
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
      lock (_lockHandle)
        _pendingQueries.Add(query);

      checkForQueriesToLaunch();
    }

    private void checkForQueriesToLaunch()
    {
      var newThreadsToLaunch = new List<Action>();
      // The limit is read on every check, so a changed setting takes effect at the next queue or
      // completion.
      var maxProcessingThreads = ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();
      lock (_lockHandle)
      {
        // Takes actions from the front of the pending list, so they start in the order they were
        // queued.
        while (_pendingQueries.Count > 0 && _executingQueries.Count < maxProcessingThreads)
        {
          newThreadsToLaunch.Add(_pendingQueries[0]);
          _executingQueries.Add(_pendingQueries[0]);
          _pendingQueries.RemoveAt(0);
        }
      }

      foreach (var threadAction in newThreadsToLaunch)
      {
        // Threads are created outside the lock, so thread creation does not block other callers of
        // QueueQuery.
        ServiceLocator.Get<IThreadFactory>().CreateThread(() => executeQuery(threadAction), "RdiQuery");
      }
    }

    private void executeQuery(Action query)
    {
      // The query is removed from the executing list whether or not it throws, so its slot is
      // always freed.
      try
      {
        query();
      }
      finally
      {
        lock (_lockHandle)
          _executingQueries.Remove(query);

        // Each finished query frees a slot, and this call fills it from the pending list.
        checkForQueriesToLaunch();
      }
    }
  }
}
