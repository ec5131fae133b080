/*
 * Routed event with no data and no log summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
	public class SystemEnablementAborted : RoutedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
