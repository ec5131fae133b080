/*
 * Routed event that carries the selected test's name, whose string form serves as the event
 * summary.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestSelectedEvent : RoutedEvent
    {
        public TestName TestName { get; private set; }

        protected override string GetEventSummary()
        {
            return TestName.ToString();
        }
    }
}
