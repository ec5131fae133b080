/*
 * A routed event that carries one message string, set at construction and exposed read-only, with
 * a null event summary.
 */
namespace nCrunch.VSAddIn
{
	using Common.EventPiping;

	public class LicenseNotificationNeededEvent : RoutedEvent
	{
		string message;

		public LicenseNotificationNeededEvent(string message)
		{
			SetMessage(message);
		}

		public string Message => message;

		void SetMessage(string message)
		{
			this.message = message;
		}

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
