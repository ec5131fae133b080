/*
 * Event announcing a new column sort order for the execution steps tree; it gives no summary text.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.PerformanceTracking
{
	public class PerformanceTreeSortOrderChangedEvent : SharedEvent
	{
		public PerformanceTreeSortOrderChangedEvent(DataSortDirective[] newDataSortOrder)
		{
			DataSortOrder = newDataSortOrder;
		}

		public DataSortDirective[] DataSortOrder { get; private set; }

		protected override string GetEventSummary() => null;
	}
}
