/*
 * Shared event naming the test selected in the tree. Its summary is that name.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.TestTree
{
	public class TestSelectedEvent : SharedEvent
	{
		public TestSelectedEvent(TestName testName)
		{
			TestName = testName;
		}

		public TestName TestName { get; private set; }

		protected override string GetEventSummary() => TestName.ToString();
	}
}
