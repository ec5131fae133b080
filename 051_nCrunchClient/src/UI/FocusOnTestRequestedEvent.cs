/*
 * Event asking the UI to focus on the named test; its summary is the test name's text, or null
 * when there is no name.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class FocusOnTestRequestedEvent : SharedEvent
    {
        public FocusOnTestRequestedEvent(TestName testName)
        {
            TestName = testName;
        }

        public TestName TestName { get; private set; }

        protected override string GetEventSummary()
        {
            return TestName?.ToString();
        }
    }
}
