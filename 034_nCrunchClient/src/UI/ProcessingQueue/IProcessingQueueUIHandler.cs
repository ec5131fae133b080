/*
 * Defines three shared events for the processing queue UI: a filter added under a string id, a
 * filter removed by that same id, and a grid node filter being set. The added event carries both
 * id and filter, while removal carries only the id. Each summary is the id, or for the grid node
 * event a ToStringWithNullTolerance rendering of the node id.
 */
using nCrunch.Common;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueUIFilterAddedEvent : Common.EventPiping.SharedEvent
    {
        private string _Id;
        private ProcessingQueueUIFilter _Filter;

        public ProcessingQueueUIFilterAddedEvent(string id, ProcessingQueueUIFilter filter)
        {
            Id = id;
            Filter = filter;
        }

        public string Id
        {
            get { return _Id; }
            private set { _Id = value; }
        }

        public ProcessingQueueUIFilter Filter
        {
            get { return _Filter; }
            private set { _Filter = value; }
        }

        protected override string GetEventSummary()
        {
            return Id;
        }
    }

    /// <summary>
    /// Carries only the id, which matches the id given when the filter was added.
    /// </summary>
    public class ProcessingQueueUIFilterRemovedEvent : Common.EventPiping.SharedEvent
    {
        private string _Id;

        public ProcessingQueueUIFilterRemovedEvent(string id)
        {
            Id = id;
        }

        public string Id
        {
            get { return _Id; }
            private set { _Id = value; }
        }

        protected override string GetEventSummary()
        {
            return Id;
        }
    }

    /// <summary>
    /// Carries just the grid node id; it holds no filter object and no id of its own.
    /// </summary>
    public class ProcessingQueueUIGridNodeFilterSetEvent : Common.EventPiping.SharedEvent
    {
        private GridNodeId _GridNodeId;

        public ProcessingQueueUIGridNodeFilterSetEvent(GridNodeId gridNodeId)
        {
            GridNodeId = gridNodeId;
        }

        public GridNodeId GridNodeId
        {
            get { return _GridNodeId; }
            private set { _GridNodeId = value; }
        }

        protected override string GetEventSummary()
        {
            return GridNodeId.ToStringWithNullTolerance();
        }
    }
}
