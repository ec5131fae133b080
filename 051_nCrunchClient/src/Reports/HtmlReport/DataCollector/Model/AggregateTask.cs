/*
 * Builds one report task from the events collected for it. A retry-count event, if present, is
 * taken out of the events and sets the attempt number. The time span runs from the earliest to the
 * latest time among the non-queued, non-removed task events and the test-completed events. Node,
 * type and component come from the first task event that names a grid node. When there is no such
 * time or no such task event, the task is marked incomplete and the other fields keep their
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregateTask : AggregateTaskBase
    {
        public CollectedEvent[] Events { get; }
        public string ComponentDteName { get; }
        public ProcessingTaskType Type { get; }

        /// <summary>
        /// The base constructor has already set CompleteTask to true, State to Done and Attempt to
        /// 1, so an early return changes only CompleteTask.
        /// </summary>
        public AggregateTask(IEnumerable<CollectedEvent> eventsForTask)
        {
            Events = setRetryCountBasedOnAbortedEvents(eventsForTask as CollectedEvent[] ?? eventsForTask.ToArray());

            // NonQueuedEvents builds a new list on each read, so adding the test-completion times
            // here changes no shared state.
            var eventTimes = NonQueuedEvents;
            eventTimes.AddRange(CollectedEventTimesTestCompleted);

            var taskEvent = FirstCollectedTaskEvent;

            if (!eventTimes.Any() || taskEvent == null)
            {
                CompleteTask = false;
                return;
            }

            Type = taskEvent.ProcessingTaskType;

            StartTime = eventTimes.Min();
            EndTime = eventTimes.Max();
            GridNode = taskEvent.GridNode;
            ComponentDteName = taskEvent.TargetComponentDteName;

            State = AggregateTaskState.Done;

            if (containsFailedEvents(Events))
            {
                State = AggregateTaskState.Failed;
            }

            // This check comes after the failure check, so Aborted wins: a task with both a failed
            // event and an aborted event ends as Aborted.
            if (containsAbortedEvents(Events))
            {
                State = AggregateTaskState.Aborted;
            }
        }

        private IEnumerable<DateTime> CollectedEventTimesTestCompleted => Events.OfType<CollectedTestCompletedEvent>().Select(e => e.CollectedOn).ToList();
        private CollectedTaskEvent FirstCollectedTaskEvent => Events.OfType<CollectedTaskEvent>().FirstOrDefault(e => e.GridNode != null);
        private List<DateTime> NonQueuedEvents => Events.OfType<CollectedTaskEvent>().Where(e => e.TaskType != CollectedTaskType.Queued && e.TaskType != CollectedTaskType.Removed).Select(e => e.CollectedOn).ToList();

        /// <summary>
        /// Only the first retry-count event is used and removed; any later ones stay in Events.
        /// </summary>
        private CollectedEvent[] setRetryCountBasedOnAbortedEvents(CollectedEvent[] enumeratedEvents)
        {
            if (!enumeratedEvents.OfType<RetryCountEvent>().Any())
            {
                return enumeratedEvents;
            }

            var retryCountEvent = enumeratedEvents.OfType<RetryCountEvent>().First();
            Attempt = retryCountEvent.Attempts;

            var listEvents = enumeratedEvents.ToList();
            listEvents.Remove(retryCountEvent);

            enumeratedEvents = listEvents.ToArray();
            return enumeratedEvents;
        }

        private static bool containsAbortedEvents(IEnumerable<CollectedEvent> events)
        {
            return events.OfType<CollectedTaskEvent>().Any(e => e.TaskType == CollectedTaskType.Aborted);
        }

        private static bool containsFailedEvents(IEnumerable<CollectedEvent> events)
        {
            return events.OfType<CollectedTaskEvent>().Any(e => e.State == TaskState.ProcessingFailed);
        }
    }
}
