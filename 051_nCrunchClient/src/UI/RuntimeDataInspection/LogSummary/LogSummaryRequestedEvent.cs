/*
 * Asks for the log summary of a single test; its event summary is the test's own text.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection.LogSummary
{
	public class LogSummaryRequestedEvent : SharedEvent
	{
		public LogSummaryRequestedEvent(TestName test)
		{
			Test = test;
		}

		public TestName Test { get; }

		protected override string GetEventSummary()
		{
			return Test.ToString();
		}
	}
}
