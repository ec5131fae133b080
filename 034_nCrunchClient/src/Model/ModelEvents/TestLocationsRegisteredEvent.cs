/*
 * Routed event reporting discovered tests, tests whose location changed, and the component names
 * present in the environment.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;
using nCrunch.Common;

namespace nCrunch.Client.Model.ModelEvents
{
	public class TestLocationsRegisteredEvent : RoutedEvent
	{
		public TestLocationsRegisteredEvent( IList<ModelTest> discoveredTests, IList<ModelTest> testsWithUpdatedLocation, IList<ComponentUniqueName> componentIdsInEnvironment )
		{
			// All three lists are stored as passed, without copying.
			TestsWithUpdatedLocation = testsWithUpdatedLocation;
			DiscoveredTests = discoveredTests;
			ComponentIdsInEnvironment = componentIdsInEnvironment;
		}

		public IList<ModelTest> DiscoveredTests
		{
			get;
			private set;
		}

		public IList<ModelTest> TestsWithUpdatedLocation
		{
			get;
			private set;
		}

		public IList<ComponentUniqueName> ComponentIdsInEnvironment
		{
			get;
			private set;
		}
		
		protected override string GetEventSummary()
		{
			// Only the tests with updated locations are counted here. Discovered tests and
			// components are left out.
			return TestsWithUpdatedLocation.Count.ToString();
		}
	}
}
