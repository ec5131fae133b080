/*
 * Signals that the status icon should refresh, and gives no event summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.StatusIcon
{
	public class StatusIconNeedsRefreshEvent : SharedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
