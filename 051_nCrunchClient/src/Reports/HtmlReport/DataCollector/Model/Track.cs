/*
 * Represents one lane of non-overlapping tasks for a node. A task is appended when its start is
 * not before the lane's latest end. Outages are then slotted in by index and may trim an
 * overlapped task, Realign sorts the tasks by start time, and filler spans are inserted into the
 * gaps. AddStartAndEndFiller pads the lane out to the run's start and end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class Track
    {
        public TaskCollection Tasks { get; private set; }
        public int TrackIdentifier { get; set; }

        public Track()
        {
            Tasks = new TaskCollection();
        }

        /// <summary>
        /// Example: with tasks ending at 5s and 8s, a task starting at 8s fits and one starting at
        /// 7s does not.
        /// </summary>
        public bool FitsInTrack(AggregateTaskBase taskToCheck)
        {
            if (NoTasksPresent)
            {
                return true;
            }

            return CurrentMaximumTime <= taskToCheck.StartTime;
        }

        private DateTime CurrentMaximumTime => Tasks.Max(t => t.EndTime);
        private bool NoTasksPresent => !Tasks.Any();

        public void Add(AggregateTaskBase task)
        {
            Tasks.Add(task);
        }

        private void insertTaskInTrack(int index, AggregateTaskBase task)
        {
            Tasks.Insert(index, task);
        }

        public void AddFillerTasks(IEnumerable<AggregateTaskBase> allTasksForNode)
        {
            var aggregateTasks = allTasksForNode as AggregateTaskBase[] ?? allTasksForNode.ToArray();

            // The bound is read again on each pass, so inserted spans extend the loop, and each
            // insert advances i past the new span so it is not measured again.
            for (var i = 0; Tasks.Count() - 1 > i; i++)
            {
                var currentTask = Tasks[i];
                var nextTask = Tasks[i + 1];

                var difference = (nextTask.StartTime - currentTask.EndTime).TotalMilliseconds;

                if (difference > 0)
                {
                    // Takes the first later-starting task in the given order that is not an
                    // AggregateOtherTask; the TrackedNode caller passes tasks ordered by start
                    // time, so it is the earliest such task.
                    var nextOtherTaskInTimeSequence = aggregateTasks.FirstOrDefault(t => t.StartTime > currentTask.EndTime && !(t is AggregateOtherTask));

                    // After an outage, the gap is split at the start of that next task: an
                    // initialisation span up to it and a filler for the rest. Example: the outage
                    // ends at 0s, the next track task starts at 10s and the next such task starts
                    // at 4s, giving initialisation from 0s to 4s and filler from 4s to 10s.
                    if (currentTask is GridNodeDisconnectedTask && nextOtherTaskInTimeSequence != null)
                    {
                        if (nextTask is AggregateOtherTask && nextTask.StartTime < nextOtherTaskInTimeSequence.StartTime)
                        {
                            Tasks.Remove(nextTask);
                        }

                        var nextTaskMinusFiller = (nextOtherTaskInTimeSequence.StartTime - currentTask.EndTime).TotalMilliseconds;
                        if (nextTaskMinusFiller > 0)
                        {
                            i++;
                            insertTaskInTrack(i, new GridNodeInitialisationTask(currentTask.EndTime, nextOtherTaskInTimeSequence.StartTime));
                        }

                        if (difference - nextTaskMinusFiller > 0)
                        {
                            i++;
                            insertTaskInTrack(i, new FillerAggregateTask(nextOtherTaskInTimeSequence.StartTime, nextTask.StartTime));
                        }
                    }
                    else
                    {
                        i++;
                        insertTaskInTrack(i, new FillerAggregateTask(currentTask.EndTime, nextTask.StartTime));
                    }
                }
            }
        }

        /// <summary>
        /// Needs a non-empty track, because First and Last throw on an empty sequence. Outages at
        /// either end are stretched to the run bounds, and any other gap at either end gets a
        /// filler. The same outage instance sits in every track, so stretching it here changes it
        /// in all of them.
        /// </summary>
        public void AddStartAndEndFiller(DateTime runStart, DateTime runEnd)
        {
            var firstTask = Tasks.First();
            var lastTask = Tasks.Last();

            if (firstTask is GridNodeDisconnectedTask)
            {
                firstTask.StartTime = runStart;
            }

            if (lastTask is GridNodeDisconnectedTask)
            {
                lastTask.EndTime = runEnd;
            }

            if (firstTask.StartTime != runStart)
            {
                insertTaskInTrack(0, new FillerAggregateTask(runStart, firstTask.StartTime));
            }

            if (lastTask.EndTime != runEnd)
            {
                Tasks.Add(new FillerAggregateTask(lastTask.EndTime, runEnd));
            }
        }

        public void AddGridNodeTask(GridNodeDisconnectedTask gridNodeDisconnectedTask)
        {
            // An empty lane, or an outage before the first task, takes the outage at the front.
            if (NoTasksPresent || gridNodeDisconnectedTask.StartTime < Tasks.First().StartTime)
            {
                insertTaskInTrack(0, gridNodeDisconnectedTask);
                return;
            }

            // Starts at 0, so the first task is checked and trimmed like the others.
            for (var i = 0; i < Tasks.Count(); i++)
            {
                var currentTask = Tasks[i];
                var nextTask = i + 1 < Tasks.Count() ? Tasks[i + 1] : null;

                if (gridNodeDisconnectedTask.StartTime > currentTask.StartTime && currentTask.EndTime > gridNodeDisconnectedTask.StartTime)
                {
                    // Example: a task from 2s to 6s and an outage starting at 4s leave the task
                    // ending at 3.9s.
                    currentTask.EndTime = gridNodeDisconnectedTask.StartTime.AddMilliseconds(-100);
                    insertTaskInTrack(i, gridNodeDisconnectedTask);
                    return;
                }

                if (nextTask != null && gridNodeDisconnectedTask.StartTime > currentTask.EndTime && gridNodeDisconnectedTask.StartTime < nextTask.StartTime)
                {
                    insertTaskInTrack(i, gridNodeDisconnectedTask);
                    return;
                }
            }

            Tasks.Add(gridNodeDisconnectedTask);
        }

        public void Realign()
        {
            Tasks = new TaskCollection(Tasks.OrderBy(t => t.StartTime).ToList());
        }

        /// <summary>
        /// True when every task is an outage or initialisation span, or when there are no tasks; a
        /// filler alone counts as content.
        /// </summary>
        public bool IsEmpty()
        {
            return !Tasks.Any(t => !(t is GridNodeDisconnectedTask) && !(t is GridNodeInitialisationTask));
        }
    }
}
