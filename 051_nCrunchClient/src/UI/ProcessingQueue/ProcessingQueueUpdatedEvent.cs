/*
 * Event reporting a processing queue change either as a whole row collection or as a change set.
 * Only the field matching the constructor used is set, and the other stays null.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueUpdatedEvent : SharedEvent
    {
        public ProcessingQueueUpdatedEvent(TreeGridRowCollection rows)
        {
            Rows = rows;
        }

        public ProcessingQueueUpdatedEvent(TreeGridCollectionChangeSet changeSet)
        {
            ChangeSet = changeSet;
        }

        public TreeGridRowCollection Rows { get; private set; }
        public TreeGridCollectionChangeSet ChangeSet { get; private set; }
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
