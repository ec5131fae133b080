/*
 * Two events sent through the shared event pipe: one asks for the hot-spot rows of a named test,
 * and the other delivers those rows as a tree grid collection tagged with the same test name. Both
 * return null from GetEventSummary.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.TestTree
{
    public class HotSpotsDataProvidedEvent : SharedEvent
    {
        public TestName TestName { get; }
        public TreeGridRowCollection HotSpotsData { get; }

        public HotSpotsDataProvidedEvent(TreeGridRowCollection hotSpotsData, TestName testName)
        {
            TestName = testName;
            HotSpotsData = hotSpotsData;
        }
        
        protected override string GetEventSummary()
        {
            return null;
        }
    }

    public class HotSpotsDataRequestedEvent : SharedEvent
    {
        public TestName TestName { get; }

        public HotSpotsDataRequestedEvent(TestName testName)
        {
            TestName = testName;
        }
        
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
