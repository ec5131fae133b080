/*
 * Sets the grid node whose tasks the processing queue shows; a null id clears the restriction.
 */
using nCrunch.Core.Grid;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
    public class ProcessingQueueUIGridNodeFilterSetEvent : RoutedEvent
    {
        public GridNodeId GridNodeId { get; private set; }

        protected override string GetEventSummary()
        {
            return GridNodeId.ToStringWithNullTolerance();
        }
    }
}
