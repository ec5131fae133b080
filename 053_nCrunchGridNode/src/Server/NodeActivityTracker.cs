using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Something the node is busy with, shown to clients among the node's activities; the
    /// progress note can change while it runs.
    /// </summary>
    public class TrackedActivity
    {
        private static int _lastId;

        public TrackedActivity(string name, GridClientDescription applicableClient, bool isStackable)
        {
            Id = Interlocked.Increment(ref _lastId);
            Name = name;
            ApplicableClient = applicableClient;
            IsStackable = isStackable;
            ProgressNote = string.Empty;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public GridClientDescription ApplicableClient { get; private set; }
        public bool IsStackable { get; private set; }
        public string ProgressNote { get; set; }

        public NodeActivityUpdatedMessage CreateUpdateMessage()
        {
            // An activity tied to no client is the node's own background work.
            return new NodeActivityUpdatedMessage(Id, Name, ProgressNote, ApplicableClient, ApplicableClient == null);
        }
    }

    /// <summary>
    /// Keeps the node's activities and tells every connected client as they start, change and
    /// stop. A stackable activity may run beside others of the same name; a non-stackable one
    /// replaces an earlier activity of the same name and client.
    /// </summary>
    public class NodeActivityTracker : INodeActivityTracker
    {
        private readonly List<TrackedActivity> _activities = new List<TrackedActivity>();

        public TrackedActivity TrackActivity(string name, GridClientDescription applicableClient, bool isStackable)
        {
            var activity = new TrackedActivity(name, applicableClient, isStackable);
            TrackedActivity[] replaced;
            lock (_activities)
            {
                replaced = isStackable ? new TrackedActivity[0] : _activities.Where(a => !a.IsStackable && a.Name == name && Equals(a.ApplicableClient, applicableClient)).ToArray();
                _activities.RemoveAll(replaced.Contains);
                _activities.Add(activity);
            }

            foreach (var replacedActivity in replaced)
                sendToClients(new NodeActivityCompletedMessage(replacedActivity.Id));
            sendToClients(activity.CreateUpdateMessage());
            return activity;
        }

        public void StopTrackingActivity(TrackedActivity activity)
        {
            lock (_activities)
                if (!_activities.Remove(activity))
                    return;

            sendToClients(new NodeActivityCompletedMessage(activity.Id));
        }

        public void ActivityProgressNoteUpdated(TrackedActivity trackedActivity)
        {
            lock (_activities)
                if (!_activities.Contains(trackedActivity))
                    return;

            sendToClients(trackedActivity.CreateUpdateMessage());
        }

        /// <summary>
        /// What a client that has just connected is told about.
        /// </summary>
        public TrackedActivity[] GetActivities()
        {
            lock (_activities)
                return _activities.ToArray();
        }

        private static void sendToClients(NodeMessage message)
        {
            ServiceLocator.TryGet<GridNodeServer>()?.SendMessageToAllClients(message);
        }
    }
}
