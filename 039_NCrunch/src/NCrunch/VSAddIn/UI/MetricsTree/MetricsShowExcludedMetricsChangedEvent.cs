/*
 * Carries the new show-excluded flag, which also serves as its event summary.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
	public class MetricsShowExcludedMetricsChangedEvent : RoutedEvent
	{
		public bool NewValue { get; private set; }

		protected override string GetEventSummary() { return NewValue.ToString(); }
	}
}
