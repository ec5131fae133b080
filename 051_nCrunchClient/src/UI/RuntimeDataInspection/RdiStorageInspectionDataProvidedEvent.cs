/*
 * Delivers the tree-grid rows for the storage inspector of one grid address, keyed and summarised
 * by that address so a view can filter to the machine it shows.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiStorageInspectionDataProvidedEvent : SharedEvent
	{
		public RdiStorageInspectionDataProvidedEvent(TreeGridRowCollection rows, GridAddress gridAddress)
		{
			Rows = rows;
			GridAddress = gridAddress;
		}

		public TreeGridRowCollection Rows { get; }

		public GridAddress GridAddress { get; }

		public override object Key => GridAddress;

		protected override string GetEventSummary()
		{
			return GridAddress.ToString();
		}
	}
}
