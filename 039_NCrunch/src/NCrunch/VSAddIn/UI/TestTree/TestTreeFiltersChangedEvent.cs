using System;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TestTree
{
    /// <summary>
    /// Carries filters to be applied to the tests and components shown in the test tree
    /// </summary>
    public class TestTreeFiltersChangedEvent : RoutedEvent
    {
        public Func<UITest, bool>[] TestFilters { get; private set; }

        public Func<UIComponent, bool>[] ComponentFilters { get; private set; }

        protected override string GetEventSummary()
        {
            // Gives no summary text for this event.
            return null;
        }
    }
}
