/*
 * Builds the grid management window's rows while the engine is disabled. The rows come from the
 * configured grid server addresses and the disabled-nodes setting. Engine, solution and grid
 * address events keep two flags up to date and call RefreshData. The first solution opening also
 * subscribes to changes in two settings. CreateUpdateEvent reads both flags, so the subscribed
 * events must run before it to give the right result.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.GridManagement
{
    public class OfflineGridManagementSynchroniser : DataAwareWindowSynchroniser
    {
        public OfflineGridManagementSynchroniser(UIState uiState) : base(uiState)
        {
            // The enabled flag starts false and is set only by these events. The enabled handler
            // only sets the flag, while the disabled handler also refreshes.
            EventRouter.SubscribeTo<EngineEnabledEvent>(e => _engineEnabled = true);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);

            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(solutionOpened);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(solutionClosed);

            EventRouter.SubscribeTo<GridAddressConfigAddedEvent>(e => RefreshData());
            EventRouter.SubscribeTo<GridAddressConfigRemovedEvent>(e => RefreshData());
        }

        protected override bool RequiresClientModelAligned => false;

        private bool _engineEnabled;
        private bool _solutionOpen;

        private void engineDisabled(EngineDisabledEvent e)
        {
            _engineEnabled = false;
            RefreshData();
        }

        /// <summary>
        /// This returns the full type name of GridManagementSynchroniser, not this class's own, so
        /// both report the same key.
        /// </summary>
        protected override string Key => typeof(GridManagementSynchroniser).FullName!;

	    private bool _subscribedToSettingsChanges;

        protected void ensureSubscribedToSettingsChanges()
        {
		    // The flag lets the two settings subscriptions happen only once, even though the
		    // method runs on every solution opening.
		    if (_subscribedToSettingsChanges)
			    return;

			_subscribedToSettingsChanges = true;

            // The subscriber key is the setting's Id, so disabling a node or changing the sort
            // order rebuilds the rows.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), subscriberKey: ServiceLocator.Get<ClientSettings>().DisabledNodes.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), subscriberKey: ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Id);
        }

        private void solutionOpened(DteSolutionOpenedEvent e)
        {
            _solutionOpen = true;
            ensureSubscribedToSettingsChanges();
            RefreshData();
        }

        private void solutionClosed(DteSolutionClosedEvent e)
        {
            _solutionOpen = false;
            RefreshData();
        }

        protected override RoutedEvent? CreateUpdateEvent()
        {
            // While the engine is enabled, no update event is produced.
            if (_engineEnabled)
                return null;

            var rows = new List<GridManagementRow>();
            // The solution-open flag is passed in when the configuration is created, so a refresh
            // after the solution closes reads the addresses without it.
            var gridAddressConfigurationProxy = new GridServerAddressConfiguration(_solutionOpen);
		    var appliedGridAddresses = gridAddressConfigurationProxy.GetGridServerReferences();
            var disabledGridAddresses = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();

		    // A row for the local machine is added only when at least one grid server address
		    // applies. It is shown as enabled unless the local address is in the disabled set.
		    if (appliedGridAddresses.Count > 0)
		    {
                rows.Add(GridManagementRow.CreateForLocalMachine(!disabledGridAddresses.Contains(GridAddress.Local)));
            }

		    foreach (var gridServerReference in appliedGridAddresses)
		    {
                var row = GridManagementRow.CreateForAddress(gridServerReference.Address, gridServerReference.AppliesTo, !disabledGridAddresses.Contains(gridServerReference.Address), false);
                rows.Add(row);
            }

            // The rows are sorted by the saved sort order for GridManagementRow. The event carries
            // both the rows in their original order and the sorted collection.
            var rowCollection = new TreeGridRowCollection(TreeGridRow.SortRows(rows.Cast<TreeGridRow>().ToList(), ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Get().GetDataSortDirectives(typeof(GridManagementRow))));
            return new GridManagementUpdateEvent(rows.ToArray(), rowCollection);
        }
    }
}
