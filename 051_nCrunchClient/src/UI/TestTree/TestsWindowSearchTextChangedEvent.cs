/*
 * Shared event carrying the tests window's new search text, which is also its summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.TestTree
{
	public class TestsWindowSearchTextChangedEvent : SharedEvent
	{
		public TestsWindowSearchTextChangedEvent(string newText)
		{
			NewText = newText;
		}

		public string NewText { get; private set; }

		protected override string GetEventSummary() => NewText;
	}
}
