/*
 * Routed event asking a grid node to clean up one test's data inspection storage; it is routed by
 * node, and its summary is the node and storage id joined by a colon.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiGridTestStorageCleanupRequestedEvent : RoutedEvent
    {
        public RdiGridTestStorageCleanupRequestedEvent(GridNodeId node, string testStorageId)
        {
            Node = node;
            TestStorageId = testStorageId;
        }

        public GridNodeId Node { get; }

        public string TestStorageId { get; }

        public override object Key => Node;

        protected override string GetEventSummary() => Node + ":" + TestStorageId;
    }
}
