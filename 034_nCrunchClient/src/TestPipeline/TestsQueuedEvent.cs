/*
 * Routed event naming a snapshot component and the tests queued for it.
 */
#region

using nCrunch.Client.Processing;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

#endregion

namespace nCrunch.Client.TestPipeline
{
    public class TestsQueuedEvent : RoutedEvent
    {
        public SnapshotComponent Component { get; private set; }
        public QueuedTest[] Tests { get; private set; }

        protected override string GetEventSummary()
        {
            // For three queued tests the summary reads "Name : 3".
            return Component.DteName+ " : " + Tests.Length;
        }
    }
}
