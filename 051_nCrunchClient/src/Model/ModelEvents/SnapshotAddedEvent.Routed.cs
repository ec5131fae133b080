/*
 * Routed event carrying a newly added snapshot; the summary is the snapshot's name, so Snapshot
 * must be non-null when the summary is built.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model.ModelEvents
{
    public class SnapshotAddedEvent : RoutedEvent
    {
        public SnapshotAddedEvent(ISnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public ISnapshot Snapshot { get; private set; }

        protected override string GetEventSummary()
        {
            return Snapshot.Name;
        }
    }
}
