using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Core.Events
{
    /// <summary>
    /// A component has left the snapshot of the given client; its workspaces are cleaned up.
    /// </summary>
    public class ComponentRemovedEvent : RoutedEvent
    {
        public ComponentRemovedEvent(SnapshotComponent component, GridClientId gridClientId)
        {
            Component = component;
            GridClientId = gridClientId;
        }

        public SnapshotComponent Component { get; private set; }

        public GridClientId GridClientId { get; private set; }

        protected override string GetEventSummary()
        {
            return Component + " (" + GridClientId + ")";
        }
    }
}
