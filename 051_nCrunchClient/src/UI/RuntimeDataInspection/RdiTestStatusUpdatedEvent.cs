/*
 * Announces a changed test status, carrying the simplified test; its summary is the test's text.
 */
using nCrunch.Client.Model;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiTestStatusUpdatedEvent : SharedEvent
	{
		public RdiTestStatusUpdatedEvent(SimplifiedTest test)
		{
			Test = test;
		}

		public SimplifiedTest Test { get; }

		protected override string GetEventSummary()
		{
			return Test.ToString();
		}
	}
}
