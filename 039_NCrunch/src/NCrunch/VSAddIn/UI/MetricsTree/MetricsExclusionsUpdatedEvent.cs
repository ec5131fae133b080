/*
 * A notice with no data that metric exclusions have changed.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
	public class MetricsExclusionsUpdatedEvent : RoutedEvent
	{
			protected override string GetEventSummary() { return null; }
	}
}
