/*
 * Shared event carrying the new array of test tree UI filters. It provides no summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.TestTree
{
	public class TestTreeFiltersChangedEvent : SharedEvent
	{
		public TestTreeFiltersChangedEvent(TestTreeUIFilter[] testFilters)
		{
			TestFilters = testFilters;
		}

		public TestTreeUIFilter[] TestFilters { get; private set; }

		protected override string GetEventSummary() => null;
	}
}
