/*
 * Asks for a scope frame to be fetched again from its persistent request data; it derives from
 * RoutedEvent, not SharedEvent, and gives no summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiScopeFrameRefreshRequestedEvent : RoutedEvent
	{
		public RdiScopeFrameRefreshRequestedEvent(RdiPersistentScopeFrameRequestData persistentRequestData)
		{
			PersistentRequestData = persistentRequestData;
		}

		public RdiPersistentScopeFrameRequestData PersistentRequestData { get; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
