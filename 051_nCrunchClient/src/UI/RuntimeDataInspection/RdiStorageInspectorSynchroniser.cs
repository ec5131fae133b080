/*
 * Keeps the storage inspector window in step with local RDI storage. Refresh and delete requests
 * filtered to the local grid address, and changes to the inspector's sort-order setting, each lead
 * to a rebuilt row set published as a data-provided event. Rows are built from the local data
 * resolver's split storage root and sorted by the saved sort order; when there is no root, an
 * empty row set is published instead.
 */
using System.Collections.Generic;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiStorageInspectorSynchroniser : DataAwareWindowSynchroniser
	{
		public RdiStorageInspectorSynchroniser(UIState uiState) : base(uiState)
		{
			EventRouter.SubscribeTo<RdiStorageInspectionRefreshRequestedEvent>(refreshRequested, filterKey: GridAddress.Local);
			EventRouter.SubscribeTo<RdiStorageDeleteRequestedEvent>(deleteRequested, filterKey: GridAddress.Local);

			// Filtered by the sort-order setting's id, so only changes to that setting trigger a
			// refresh.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), filterKey: ServiceLocator.Get<ClientSettings>().RdiStorageInspectorSortOrder.Id);
		}

		private void refreshRequested(RdiStorageInspectionRefreshRequestedEvent e)
		{
			// The reply carries the requesting address, which the subscription filter limits to
			// the local one.
			EventRouter.Publish(getDataProvidedEvent(e.GridAddress));
		}

		private void deleteRequested(RdiStorageDeleteRequestedEvent e)
		{
			RdiSplitStorageRoot storageRoot = ServiceLocator.Get<IRdiLocalDataResolver>().SplitStorageRoot;
			// With no storage root there is nothing to delete, and no refresh follows.
			if(storageRoot == null)
				return;

			storageRoot.DeleteSnapshot(e.StoragePath);

			RefreshData();
		}

		protected override bool RequiresClientModelAligned => true;

		protected override RoutedEvent CreateUpdateEvent()
		{
			return getDataProvidedEvent(GridAddress.Local);
		}

		private RdiStorageInspectionDataProvidedEvent getDataProvidedEvent(GridAddress gridAddress)
		{
			// Used both for refresh requests and for the base class's update event, so either path
			// builds rows the same way.
			RdiSplitStorageRoot storageRoot = ServiceLocator.Get<IRdiLocalDataResolver>().SplitStorageRoot;

			if(storageRoot == null)
				return new RdiStorageInspectionDataProvidedEvent(new TreeGridRowCollection(new List<TreeGridRow>()), gridAddress);

			var rows = RdiStorageInspectionRow.CreateFromInspectableStorageDetails(RdiInspectableStorageDetails.CreateStorageDetails(storageRoot));
			return new RdiStorageInspectionDataProvidedEvent(new TreeGridRowCollection(TreeGridRow.SortRows(rows, ServiceLocator.Get<ClientSettings>().RdiStorageInspectorSortOrder.Get().GetDataSortDirectives(typeof(RdiStorageInspectionRow)))), gridAddress);
		}
	}
}
