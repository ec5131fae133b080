/*
 * A lock-guarded list of collected report events that hands out a snapshot copy whenever it is
 * enumerated, so other threads can keep adding, clearing or trimming while a query runs. Each
 * query property reads through that snapshot, filters by event subtype, and then sorts by
 * CollectedOn or groups by task id or grid node. RemoveOlderThan trims from the front of the list,
 * so it relies on events having been added in time order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector {
    public class CollectedEventCollection: IEnumerable<CollectedEvent> {
        private readonly List<CollectedEvent> _events;
        private readonly object _collectionLockHandle = new Object ();

        public CollectedEventCollection()
        {
            _events = new List<CollectedEvent> ();
        }

        public IEnumerator<CollectedEvent> GetEnumerator()
        {
            // ToList copies the list while the lock is held, so callers walk a snapshot.
            // Enumerating _events directly would throw if another thread added an event
            // mid-iteration.
            lock ( _collectionLockHandle )
                return _events.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(CollectedEvent collectedEvent)
        {
            lock ( _collectionLockHandle )
                _events.Add ( collectedEvent );
        }

        public void Clear()
        {
            lock ( _collectionLockHandle )
                _events.Clear();
        }

        public IEnumerable<CollectedSystemEnabledEvent> SystemEnabledEvents {
            get {
				// ToList materializes the sorted result, so enumerating it again neither re-takes
				// the lock nor sorts again.
				return this.OfType<CollectedSystemEnabledEvent>().OrderBy(e => e.CollectedOn).ToList();
			}
        }

        public IEnumerable<CollectedClientModelAlignedEvent> ClientModelAlignedEvents {
            get {
				return this.OfType<CollectedClientModelAlignedEvent>().OrderBy(e => e.CollectedOn).ToList();
			}
        }

        public IEnumerable<CollectedGridTaskForOtherClientCompletedEvent> CollectedGridTaskForOtherClientCompletedEvents {
            get {
				return this.OfType<CollectedGridTaskForOtherClientCompletedEvent>().OrderBy(e => e.CollectedOn).ToList();
			}
        }

        public IEnumerable<CollectedGridTaskForOtherClientEvent> CollectedGridTaskForOtherClientEvents {
            get {
				return this.OfType<CollectedGridTaskForOtherClientEvent>().OrderBy(e => e.CollectedOn).ToList();
			}
        }

        /// <summary>
        /// This query is deferred rather than materialized: the snapshot is taken each time the
        /// result is enumerated, so two enumerations may differ.
        /// </summary>
        public IEnumerable<Guid> TaskIdsThatAreAborted {
            get {
                return this.OfType<CollectedTaskEvent> ()
                    .Where ( e => e.TaskType == CollectedTaskType.Aborted )
                    .Select ( t => t.TaskId );
            }
        }

        public CollectedSystemDisabledEvent LastSystemDisabledEvent {
            get {
                // Sorting happens before OfType, so this yields the latest disabled event by
                // CollectedOn, or null if there is none.
                return this.OrderBy(e => e.CollectedOn).OfType<CollectedSystemDisabledEvent>().LastOrDefault();
            }
        }

        public CollectedSystemEnabledEvent FirstSystemEnabledEvent
        {
            get
            {
                return this.OrderBy ( e => e.CollectedOn ).OfType<CollectedSystemEnabledEvent> ().FirstOrDefault ();
            }
        }

        public Dictionary<string, List<CollectedGridNodeEvent>> AllGridNodeEvents {
            get {
                return
                    this.OfType<CollectedGridNodeEvent>()
                    .GroupBy( x => x.GridNode )
                    .ToDictionary( g => g.Key, g => g.OrderBy( e => e.CollectedOn ).ToList() );
            }
        }

        public Dictionary<Guid, List<CollectedEvent>> GroupedCollectedEvents
        {
            get
            {
                return
                    this.OfType<CollectedBaseTaskEvent>()
                    .GroupBy ( e => e.TaskId )
                    .ToDictionary ( g => g.Key, g => g.OfType<CollectedEvent>().ToList () );
            }
        }

        public CollectedGridTaskForOtherClientEvent GetStartedEventForOtherUsersTask(Guid taskId)
        {
            // Returns the earliest-collected event that lists a remote task with this id, or null
            // if none does.
            return CollectedGridTaskForOtherClientEvents.FirstOrDefault(e => e.CollectedOtherGridTasks.Any(t => t.RemoteTaskId.Equals(taskId)));
        }

        public void RemoveOlderThan ( DateTime maxAge )
        {
            lock ( _collectionLockHandle )
            {
                // Stops at the first event that is not older than maxAge, so only a leading run is
                // removed. For example, with times 1, 2, 5, 3 and maxAge 4, events 1 and 2 are
                // removed and 3 is kept.
                while ( _events.Count > 0 && _events[0].CollectedOn < maxAge )
                    _events.RemoveAt ( 0 );
            }
        }

    }
}
