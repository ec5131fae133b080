/*
 * Turns raw collected events into aggregated tasks for the HTML report and can save or reload
 * those events as XML. Aggregate reads Storage and builds a map from task id to that task's
 * events. Along the way it splits aborted runs into separate retries, adds other clients' grid
 * tasks and adds engine initialisation spans. It hands that map and the grid node events to Tasks,
 * then groups Tasks by grid node into TrackedGridNodes. Storage, Tasks, Timing and
 * TrackedGridNodes are shared with subclasses, which may replace Storage and call Initialise
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
    public class EventStore
    {
        private EventsStorage _eventsStorage;
        public TrackedNodeCollection TrackedGridNodes { get; protected set; }

        /// <summary>
        /// Storage is set before Initialise because Initialise leaves Storage untouched, so a
        /// subclass that swaps Storage calls Initialise again to get fresh tasks, nodes, timing and
        /// XML storage.
        /// </summary>
        public EventStore()
        {
            Storage = new EventsCollection();
            Initialise();
        }

        protected void Initialise()
        {
            TrackedGridNodes = new TrackedNodeCollection();
            Tasks = new AggregatedTaskStore();
            Timing = new EventsTiming(this);
            _eventsStorage = new EventsStorage();
        }

        public AggregatedTaskStore Tasks { get; protected set; }
        public EventsCollection Storage { get; protected set; }
        public EventsTiming Timing { get; protected set; }

        public virtual void Aggregate()
        {
            Tasks.AddGroupedEvents(GetAllTaskEvents());
            Tasks.AddGridNodeEvents(Storage.Events.AllGridNodeEvents);
            PopulateNodes();
            // Clearing Storage afterwards means the next call aggregates only events collected
            // since; Tasks is not cleared here, so new groups are added to what it already holds.
            Storage.Events.Clear();
        }

        protected void PopulateNodes()
        {
            // With no tasks there is nothing to group, and no start and end filler is added
            // either.
            if (!Tasks.Any())
                return;
            // Groups are ordered by node key; the local node is added first, then every other node
            // in key order, each with the grid node tasks whose node equals its key.
            var tasksGroupedByGridNode = Tasks.GroupBy(t => t.GridNode).OrderBy(g => g.Key);
            var tasksForLocalNode = tasksGroupedByGridNode.FirstOrDefault(n => n.Key.Equals(GridNodeId.Local.ToString()));
            if (tasksForLocalNode != null)
                TrackedGridNodes.Add(tasksForLocalNode.Key, tasksForLocalNode, Tasks.GridNodeTasks.Where(t => t.GridNode.Equals(tasksForLocalNode.Key)));

            foreach (var nodeTasks in tasksGroupedByGridNode.Where(n => !n.Key.Equals(GridNodeId.Local.ToString())))
                TrackedGridNodes.Add(nodeTasks.Key, nodeTasks, Tasks.GridNodeTasks.Where(t => t.GridNode.Equals(nodeTasks.Key)));

            TrackedGridNodes.AddStartAndEndFiller(Timing.RunStart, Timing.RunEnd);
        }

        protected Dictionary<Guid, List<CollectedEvent>> GetAllTaskEvents()
        {
            var groupedEvents = Storage.Events.GroupedCollectedEvents;
            // Aborted groups are split first; another client's task is merged only if its id is
            // not already a key, so an existing group with the same id is kept.
            splitGroupedEventsBasedOnAbortEvents(groupedEvents);
            var otherUsersTasks = addOtherUsersTasks();

            foreach (var otherUsersTask in otherUsersTasks)
            {
                if (!groupedEvents.ContainsKey(otherUsersTask.Key))
                    groupedEvents.Add(otherUsersTask.Key, otherUsersTask.Value);
            }

            // Initialisation spans go in last, each as its own one-event group under a new Guid.
            addInitialisationEvent(groupedEvents);
            return groupedEvents;
        }

        private void addInitialisationEvent(IDictionary<Guid, List<CollectedEvent>> groupedEvents)
        {
            var systemEnabledEvents = Storage.Events.SystemEnabledEvents;
            var modelAlignedEvents = Storage.Events.ClientModelAlignedEvents;
            // Pairs the i-th model-aligned event (start) with the i-th system-enabled event (end);
            // for example, 3 aligned and 2 enabled events give 2 spans, and the third aligned
            // event is dropped.
            for (var i = 0; i < modelAlignedEvents.Count(); i++)
            {
                if (systemEnabledEvents.Count() > i)
                {
                    var start = modelAlignedEvents.ElementAt(i).CollectedOn;
                    var end = systemEnabledEvents.ElementAt(i).CollectedOn;
                    groupedEvents.Add(Guid.NewGuid(), new List<CollectedEvent>() { new CollectedAggregateInitialisationEvent(start, end) });
                }
            }
        }

        private Dictionary<Guid, List<CollectedEvent>> addOtherUsersTasks()
        {
            var otherUsersEvents = new Dictionary<Guid, List<CollectedEvent>>();

            // Each completed event from another client becomes one aggregate event on the started
            // event's grid node, spanning from the started event's time to the completion time.
            foreach (var otherUsersCompletedTaskEvent in Storage.Events.CollectedGridTaskForOtherClientCompletedEvents)
            {
                var startOfOtherUsersTaskEvent =
                    Storage.Events.GetStartedEventForOtherUsersTask(otherUsersCompletedTaskEvent.TaskId);

                if (startOfOtherUsersTaskEvent == null)
                    continue; //when the started event predates the first message that is processed, we completely miss the start and continue without processing the task.

                // A started event can list several remote tasks; the one whose RemoteTaskId
                // matches supplies the host or IP.
                var startedOtherUsersTask = startOfOtherUsersTaskEvent.CollectedOtherGridTasks.First(e => e.RemoteTaskId == otherUsersCompletedTaskEvent.TaskId);

                // A repeated completion for the same TaskId is ignored, keeping the first.
                if (!otherUsersEvents.ContainsKey(otherUsersCompletedTaskEvent.TaskId))
                    otherUsersEvents.Add(otherUsersCompletedTaskEvent.TaskId, new List<CollectedEvent>()
                    {
                        new CollectedGridTaskAggregateEvent(otherUsersCompletedTaskEvent.TaskId,
                                                            startOfOtherUsersTaskEvent.GridNode,
                                                            startOfOtherUsersTaskEvent.CollectedOn,
                                                            otherUsersCompletedTaskEvent.CollectedOn, startedOtherUsersTask.RemoteAddressHostOrIp)
                    });
            }

            return otherUsersEvents;
        }

        private void splitGroupedEventsBasedOnAbortEvents(Dictionary<Guid, List<CollectedEvent>> groupedEvents)
        {
            var abortedTaskIds = Storage.Events.TaskIdsThatAreAborted.ToHashSet();

            // The matching groups are copied to a list first because the loop writes back into
            // groupedEvents.
            foreach (var groupedEvent in groupedEvents.ToList().Where(g => abortedTaskIds.Contains(g.Key)).ToList())
            {
                var splitGroupedEvents = new Dictionary<Guid, List<CollectedEvent>>();

                // Sorting by time makes each Aborted event mark the end of one attempt.
                var orderedEvents = groupedEvent.Value.OrderBy(e => e.CollectedOn).ToList();
                var abortedEvents = orderedEvents.OfType<CollectedTaskEvent>().Where(e => e.TaskType == CollectedTaskType.Aborted).ToList();

                // Each Aborted event closes a segment that includes it; the first segment keeps
                // the original task id, later ones get new Guids. For example, ordered events [S,
                // A1, R, A2, C] give [S, A1] under the task id, then [R, A2] and [C] under new
                // ids.
                for(int i = 0; i < abortedEvents.Count(); i++)
                {
                    if (i == 0)
                        takeSubSetFromEvents(splitGroupedEvents, orderedEvents, groupedEvent.Key, 0, orderedEvents.IndexOf(abortedEvents.ElementAt(i)) + 1);
                    else if (i > 0 && i < abortedEvents.Count())
                        takeSubSetFromEvents(splitGroupedEvents, orderedEvents, Guid.NewGuid(), orderedEvents.IndexOf(abortedEvents.ElementAt(i - 1)) + 1,
                            orderedEvents.IndexOf(abortedEvents.ElementAt(i)) + 1);
                }

                // The tail after the last abort is always added; when the last event is the abort,
                // GetRange takes nothing and the tail holds only its retry marker.
                takeSubSetFromEvents(splitGroupedEvents, orderedEvents, Guid.NewGuid(), orderedEvents.IndexOf(abortedEvents.Last()) + 1,
                            orderedEvents.IndexOf(orderedEvents.Last()) + 1);

                replaceOriginalEventsWithSplitEvents(groupedEvents, groupedEvent, splitGroupedEvents);
            }
        }

        private static void replaceOriginalEventsWithSplitEvents(Dictionary<Guid, List<CollectedEvent>> groupedEvents, KeyValuePair<Guid, List<CollectedEvent>> abortedGroup,
                                                          Dictionary<Guid, List<CollectedEvent>> splitGroupedEvents)
        {
                // Writing by key overwrites the original group with the first segment and adds the
                // others.
                foreach (var splitGroupedEvent in splitGroupedEvents)
                    groupedEvents[splitGroupedEvent.Key] = splitGroupedEvent.Value;
        }

        private static void takeSubSetFromEvents(Dictionary<Guid, List<CollectedEvent>> splitGroupedEvents, IEnumerable<CollectedEvent> abortedGroup,
            Guid taskId, int startIndex, int endIndex)
        {
            // endIndex is exclusive, so GetRange takes endIndex - startIndex events.
            var subset = abortedGroup.ToList().GetRange(startIndex, endIndex - startIndex).ToList();
            splitGroupedEvents.Add(taskId, subset);
            // The new segment is tagged with a RetryCountEvent carrying the segment count so far,
            // giving 1, 2, 3 in split order.
            splitGroupedEvents.Last().Value.Add(new RetryCountEvent(splitGroupedEvents.Count));
        }

        public string StoreAsXml()
        {
            return _eventsStorage.Store(Storage);
        }

        public void RestoreFromXml(string input)
        {
            // Only Storage is replaced; Tasks and TrackedGridNodes keep whatever was aggregated
            // before.
            Storage = _eventsStorage.Restore(input);
        }
    }
}
