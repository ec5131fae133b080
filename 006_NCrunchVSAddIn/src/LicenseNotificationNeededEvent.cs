/*
 * Routed event that carries a license notification message and has a null summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
	public class LicenseNotificationNeededEvent : RoutedEvent
	{
		public LicenseNotificationNeededEvent(string message)
		{
			Message = message;
		}

		public string Message { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
