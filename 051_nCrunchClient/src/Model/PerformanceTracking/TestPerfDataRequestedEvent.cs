/*
 * Event asking for a test's execution steps to be shown; its summary is the test name.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.PerformanceTracking
{
	public class TestPerfDataRequestedEvent : SharedEvent
	{
		public TestPerfDataRequestedEvent(TestName test)
		{
			Test = test;
		}

		public TestName Test { get; private set; }

		protected override string GetEventSummary() => Test.ToString();
	}
}
