/*
 * Reply event for one test's log summary: one constructor fills Rows with tree-grid rows and the
 * other fills Message instead, leaving the unused property null, so receivers can tell which of
 * the two they got.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection.LogSummary
{
	public class LogSummaryProvidedEvent : SharedEvent
	{
		public LogSummaryProvidedEvent(TestName test, TreeGridRowCollection rows)
		{
			Test = test;
			Rows = rows;
		}

		public LogSummaryProvidedEvent(TestName test, string message)
		{
			Test = test;
			Message = message;
		}

		public TestName Test { get; }

		public string Message { get; }

		public TreeGridRowCollection Rows { get; private set; }

		protected override string GetEventSummary()
		{
			return Test.ToString();
		}
	}
}
