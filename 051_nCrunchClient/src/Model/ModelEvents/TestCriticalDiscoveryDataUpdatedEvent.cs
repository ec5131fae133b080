/*
 * Routed event carrying the tests whose critical discovery data was updated; it supplies no
 * summary text.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestCriticalDiscoveryDataUpdatedEvent : RoutedEvent
    {
        public TestCriticalDiscoveryDataUpdatedEvent(IList<ModelTest> updatedTests)
        {
            UpdatedTests = updatedTests;
        }

        public IList<ModelTest> UpdatedTests { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
