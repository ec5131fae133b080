/*
 * Routed event listing the tests affected by a killed task. The array is stored as given, and
 * there is no summary.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class TestTaskKilledEvent : RoutedEvent
    {
        public TestTaskKilledEvent(TestName[] affectedTests)
        {
            AffectedTests = affectedTests;
        }

        public TestName[] AffectedTests { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
