/*
 * Holds a named node's tasks and lays them out over lanes. Tasks are placed in start-time order,
 * the node's outages are added to every lane, and then the lanes are cleaned up. AddNewTasks
 * replaces both inputs and rebuilds the lanes from scratch rather than adding to the existing
 * ones.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class TrackedNode
    {
        public TrackCollection Tracks { get; private set; }
        public TaskCollection Tasks { get; private set; }

        public string Name { get; }

        private IList<GridNodeDisconnectedTask> _gridNodeDisconnectedTasks;

        public TrackedNode(string name, IEnumerable<AggregateTaskBase> allTasks, IEnumerable<GridNodeDisconnectedTask> gridNodeDisconnectedTasks)
        {
            Name = name;
            Tasks = new TaskCollection(allTasks);
            _gridNodeDisconnectedTasks = gridNodeDisconnectedTasks.ToList();
            splitTasksOverTracks();
        }

        private void splitTasksOverTracks()
        {
            Tracks = new TrackCollection();
            Tasks.InSequence.Do(Tracks.AddTaskToTracks);

            // Outages are added only after every task is placed, so they never decide which lane a
            // task takes.
            _gridNodeDisconnectedTasks.Do(Tracks.AddTaskToEachTrack);
            Tracks.CleanUpTracks(Tasks.InSequence);
        }

        public void AddNewTasks(IEnumerable<AggregateTaskBase> allTasks, IEnumerable<GridNodeDisconnectedTask> gridNodeDisconnectedTasks)
        {
            Tasks = new TaskCollection(allTasks);
            _gridNodeDisconnectedTasks = gridNodeDisconnectedTasks.ToList();
            splitTasksOverTracks();
        }
    }
}
