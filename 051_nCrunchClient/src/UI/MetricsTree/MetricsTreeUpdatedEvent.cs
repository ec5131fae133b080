/*
 * Event reporting a metrics tree change either as a full row collection or as a change set. Each
 * constructor sets only one of the two, leaving the other null, so handlers must check which is
 * present.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.MetricsTree
{
    public class MetricsTreeUpdatedEvent : SharedEvent
    {
        public MetricsTreeUpdatedEvent(TreeGridRowCollection rows)
        {
            Rows = rows;
        }

        public MetricsTreeUpdatedEvent(TreeGridCollectionChangeSet changes)
        {
            Changes = changes;
        }

        public TreeGridRowCollection Rows { get; private set; }
        public TreeGridCollectionChangeSet Changes { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
