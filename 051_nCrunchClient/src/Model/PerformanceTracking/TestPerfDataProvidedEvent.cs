/*
 * Event carrying the rows built for a test's execution steps tree, or an empty collection when
 * there is nothing to show; its summary is the test name.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.PerformanceTracking
{
	public class TestPerfDataProvidedEvent : SharedEvent
	{
		public TestPerfDataProvidedEvent(TestName test, TreeGridRowCollection rows)
		{
			Test = test;
			Rows = rows;
		}

		public TestName Test { get; private set; }
		public TreeGridRowCollection Rows { get; private set; }

		protected override string GetEventSummary() => Test.ToString();
	}
}
