/*
 * Routed event carrying newly discovered tests, tests whose location was updated, and the
 * component names present in the environment. The summary counts only the updated-location list.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestLocationsRegisteredEvent : RoutedEvent
    {
        /// <summary>
        /// Discovered tests come first and updated-location tests second; callers passing two lists
        /// must keep this order, since both have the same type.
        /// </summary>
        public TestLocationsRegisteredEvent(
            IList<ModelTest> discoveredTests, 
            IList<ModelTest> testsWithUpdatedLocation,
            IList<ComponentUniqueName> componentIdsInEnvironment)
        {
            TestsWithUpdatedLocation = testsWithUpdatedLocation;
            DiscoveredTests = discoveredTests;
            ComponentIdsInEnvironment = componentIdsInEnvironment;
        }

        public IList<ModelTest> DiscoveredTests { get; private set; }

        public IList<ModelTest> TestsWithUpdatedLocation { get; private set; }

        public IList<ComponentUniqueName> ComponentIdsInEnvironment { get; private set; }

        protected override string GetEventSummary()
        {
            return TestsWithUpdatedLocation.Count.ToString();
        }
    }
}
