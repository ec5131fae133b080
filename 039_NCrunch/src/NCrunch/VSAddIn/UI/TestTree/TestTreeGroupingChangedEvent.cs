/*
 * Routed event that carries the newly chosen grouping strategy. Its summary is the strategy's
 * display name from ToString.
 */
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree.GroupingStrategies;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestTreeGroupingChangedEvent : RoutedEvent
    {
        public TestTreeGroupingStrategy NewStrategy { get; private set; }

        protected override string GetEventSummary()
        {
            return NewStrategy.ToString();
        }
    }
}
