/*
 * A routed event asking for a test storage area on a grid node to be cleaned up. Its Key is the
 * node, and its summary reads "node:storageId".
 */
namespace nCrunch.Core.Events
{
    using Common.EventPiping;
    using Grid;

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

        protected override string GetEventSummary()
        {
            return Node + ":" + TestStorageId;
        }
    }
}
