/*
 * Turns grouped collected events into report tasks and grid-node connection events into outage
 * spans, and keeps both lists until Clear is called. Each event group becomes one task whose kind
 * depends on which event types it contains, checked in a fixed order: test completion, then grid
 * task aggregate, then initialisation, and otherwise a plain task. Enumerating the store yields
 * only the task list; outages are read through GridNodeTasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregatedTaskStore : IEnumerable<AggregateTaskBase>
    {
        private readonly List<AggregateTaskBase> _aggregateTasks;
        private readonly List<GridNodeDisconnectedTask> _gridNodeTasks;

        public AggregatedTaskStore()
        {
            _aggregateTasks = new List<AggregateTaskBase>();
            _gridNodeTasks = new List<GridNodeDisconnectedTask>();
        }

        /// <summary>
        /// Test tasks and initialisation tasks are kept even when incomplete, while the other two
        /// kinds are dropped when CompleteTask is false. A group that holds both test-completed and
        /// grid aggregate events becomes a test task because that check comes first.
        /// </summary>
        public void AddGroupedEvents(Dictionary<Guid, List<CollectedEvent>> groupedEvents)
        {
            foreach (var taskEntry in groupedEvents)
            {
                if (taskEntry.Value.OfType<CollectedTestCompletedEvent>().Any())
                {
                    _aggregateTasks.Add(new AggregateTestTask(taskEntry.Value));
                    continue;
                }

                if (taskEntry.Value.OfType<CollectedGridTaskAggregateEvent>().Any())
                {
                    // Only the group's grid aggregate events are passed on; its other events are
                    // left out.
                    var aggregateOtherTask = new AggregateOtherTask(taskEntry.Value.OfType<CollectedGridTaskAggregateEvent>());
                    if (aggregateOtherTask.CompleteTask)
                    {
                        _aggregateTasks.Add(aggregateOtherTask);
                    }
                    continue;
                }

                if (taskEntry.Value.OfType<CollectedAggregateInitialisationEvent>().Any())
                {
                    _aggregateTasks.Add(new AggregateEngineInitialisationTask(taskEntry.Value));
                    continue;
                }

                var aggregateTask = new AggregateTask(taskEntry.Value);
                if (aggregateTask.CompleteTask)
                {
                    _aggregateTasks.Add(aggregateTask);
                }
            }
        }

        public IEnumerable<AggregateTestTask> TestTasks => _aggregateTasks.OfType<AggregateTestTask>();
        public IEnumerable<GridNodeDisconnectedTask> GridNodeTasks => _gridNodeTasks;

        /// <summary>
        /// Each node's events are paired in list order. Example with Connected at 0s, Disconnected
        /// at 5s and Connected at 9s: a zero-length span at 0s, then a span from 5s to 9s.
        /// </summary>
        public void AddGridNodeEvents(Dictionary<string, List<CollectedGridNodeEvent>> collectedGridNodeConnectionEvents)
        {
            foreach (var gridNodeEntry in collectedGridNodeConnectionEvents)
            {
                if (gridNodeEntry.Value.Any())
                {
                    CollectedGridNodeEvent previous = gridNodeEntry.Value.First();

                    if (previous.Type == CollectedGridNodeEventType.Connected)
                    {
                        // A leading Connected event adds a zero-length span at the connection
                        // time.
                        _gridNodeTasks.Add(new GridNodeDisconnectedTask(previous.GridNode, previous.CollectedOn, previous.CollectedOn));
                    }

                    // A lone Connected event has nothing to pair, but a lone Disconnected event
                    // goes on to the trailing check below.
                    if (gridNodeEntry.Value.Count < 2 && previous.Type == CollectedGridNodeEventType.Connected) continue;

                    // Pairing starts at the first event, so each Disconnected event followed by a
                    // Connected event becomes a span. For D, C, D, C both pairs become spans.
                    var current = previous;
                    for (var i = 1; i < gridNodeEntry.Value.Count; i++)
                    {
                        var next = gridNodeEntry.Value.ElementAt(i);

                        if (current.Type == CollectedGridNodeEventType.Disconnected && next.Type == CollectedGridNodeEventType.Connected)
                        {
                            _gridNodeTasks.Add(new GridNodeDisconnectedTask(next.GridNode, current.CollectedOn, next.CollectedOn));
                        }
                        current = next;
                    }

                    // A disconnection with no later reconnection becomes a zero-length span at the
                    // disconnection time; Track.AddStartAndEndFiller stretches it to the run end
                    // when it is the last task in a track.
                    if (current.Type == CollectedGridNodeEventType.Disconnected)
                    {
                        _gridNodeTasks.Add(new GridNodeDisconnectedTask(current.GridNode, current.CollectedOn, current.CollectedOn));
                    }
                }
            }
        }

        public IEnumerator<AggregateTaskBase> GetEnumerator()
        {
            return _aggregateTasks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Clear()
        {
            _aggregateTasks.Clear();
            _gridNodeTasks.Clear();
        }
    }
}
