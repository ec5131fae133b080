/*
 * Keeps the grid management window in step with the grid client and the client settings. Events
 * about configured addresses, nodes, snapshots and two settings trigger a refresh that rebuilds
 * every server row. Status and error events for one node publish the full row set and, when that
 * node is selected, its activity and error lists. The selected node's address is the only state
 * kept between events; it is set when the user picks a node and compared on each per-node update.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.GridManagement
{
    public class GridManagementSynchroniser : DataAwareWindowSynchroniser
    {
        private readonly IGridClient _gridClient;
        private GridAddress _selectedNodeAddress;

        public GridManagementSynchroniser(UIState uiState) : base(uiState)
        {
            _gridClient = ServiceLocator.Get<IGridClient>();

            // All five of these handlers use priority 250.
            EventRouter.SubscribeTo<GridAddressConfigAddedEvent>(e => RefreshData(), priority: 250);
            EventRouter.SubscribeTo<GridAddressConfigRemovedEvent>(e => RefreshData(), priority: 250);
            EventRouter.SubscribeTo<GridClientNodeStatusUpdatedEvent>(e => performFullUpdate(e.Address), priority: 250);
            EventRouter.SubscribeTo<SnapshotAddedEvent>(e => RefreshData(), priority: 250);
            EventRouter.SubscribeTo<GridNodeAddedEvent>(e => RefreshData(), priority: 250);
            // The last argument limits these two subscriptions to one setting each. The first
            // setting is written when a row's IsEnabled is toggled; the second orders the rows in
            // getUpdateEvent.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().DisabledNodes.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Id);
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(nodeRemoved);
            EventRouter.SubscribeTo<GridManagementNodeSelectedEvent>(nodeSelected);
            EventRouter.SubscribeTo<GridNodeErrorsReadEvent>(nodeErrorsRead);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
        }

        protected override bool RequiresClientModelAligned
        {
            get { return false; }
        }

        private void nodeErrorsRead(GridNodeErrorsReadEvent e)
        {
            // Marks every error of the node as read before the rebuild, so the new row's
            // HasUnreadErrors is false and its error icon goes.
            _gridClient.GetNodeByAddress(e.NodeAddress).Errors.Do(x => x.HasBeenRead = true);            
            performFullUpdate(e.NodeAddress);
        }

        /// <summary>
        /// The grid is refreshed first. The detail lists are republished only if the removed node
        /// was the selected one; it is looked up by address again, and empty lists are published
        /// when the lookup gives null.
        /// </summary>
        private void nodeRemoved(GridNodeRemovedEvent e)
        {
            RefreshData();

            if (e.NodeAddress == _selectedNodeAddress)
                updateNodeState(e.NodeAddress);
        }

        /// <summary>
        /// Clears both detail lists by publishing empty collections, but only while the window is
        /// open.
        /// </summary>
        private void systemDisabled(SystemDisabledEvent e)
        {
            if (WindowIsOpen)
            {
                EventRouter.Publish(new GridManagementNodeStateUpdateEvent(
                    new TreeGridRowCollection(new List<TreeGridRow>(0)),
                    new TreeGridRowCollection(new List<TreeGridRow>(0))));
            }
        }

        private void nodeSelected(GridManagementNodeSelectedEvent e)
        {
            _selectedNodeAddress = e.NodeAddress;
            updateNodeState(e.NodeAddress);
        }

        /// <summary>
        /// Does nothing while the window is closed. An update for an unselected node refreshes the
        /// grid but leaves the detail lists alone.
        /// </summary>
        private void performFullUpdate(GridAddress address)
        {
            if (!WindowIsOpen)
                return;

            EventRouter.Publish(CreateUpdateEvent());

            if (address == _selectedNodeAddress)
                updateNodeState(address);
        }

        /// <summary>
        /// Publishes the node's activities and errors as rows. A null address, as with a cleared
        /// selection, or a node the client cannot find gives two empty collections.
        /// </summary>
        private void updateNodeState(GridAddress nodeAddress)
        {
            var node = nodeAddress == null ? null : _gridClient.GetNodeByAddress(nodeAddress);

            var activityRows = new List<TreeGridRow>();
            var errorRows = new List<TreeGridRow>();

            if (node != null)
            {
                activityRows = node.Activities.Select(a => new NodeActivityRow(a)).ToList<TreeGridRow>();
                errorRows = node.Errors.Select(e => new NodeErrorRow(e)).ToList<TreeGridRow>();
            }

            EventRouter.Publish(new GridManagementNodeStateUpdateEvent(new TreeGridRowCollection(activityRows), new TreeGridRowCollection(errorRows)));
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            return getUpdateEvent(true);
        }

        private RoutedEvent getUpdateEvent(bool includeDataFromGridClient)
        {
            var rows = new List<GridManagementRow>();

            // Maps each connected node by address; ToDictionary expects every address to be
            // unique.
            var connectedNodes = _gridClient.GetNodes().ToDictionary(n => n.Address);
            var referencesList = new GridServerAddressConfiguration(true).GetGridServerReferences();

            // The local machine row appears only when at least one server reference is configured,
            // so with no references the event carries no rows.
            if (referencesList.Count > 0)
                rows.Add(GridManagementRow.CreateForLocalMachine(_gridClient.IsGridAddressEnabled(GridAddress.Local)));

            foreach (var reference in referencesList)
                addGridServerReference(includeDataFromGridClient, connectedNodes, reference, rows, reference.AppliesTo);

            // The sorted collection follows the sort-order setting for GridManagementRow columns.
            // AllRows keeps insertion order: the local row first, then references in configured
            // order.
            var rowCollection = new TreeGridRowCollection(TreeGridRow.SortRows(rows.Cast<TreeGridRow>().ToList(),
                ServiceLocator.Get<ClientSettings>().DistributedProcessingSortOrder.Get<TreeGridDataSortOrder>().GetDataSortDirectives(typeof(GridManagementRow))));

            return new GridManagementUpdateEvent(rows.ToArray(), rowCollection);
        }

        private void addGridServerReference(bool includeDataFromGridClient, Dictionary<GridAddress, ClientNode> connectedNodes, GridServerReference serverReference, List<GridManagementRow> allRows, GridServerAppliesTo appliesTo)
        {
            ClientNode node = null;

            // When includeDataFromGridClient is false, every reference gets an address-only row;
            // CreateUpdateEvent always passes true.
            if (includeDataFromGridClient)
                node = connectedNodes.TryGet(serverReference.Address);

            // A reference matched to a connected node shows its live details. An unmatched one is
            // shown as "Not connected", because engineIsEnabled is passed as true.
            var rowForNode = node == null ? GridManagementRow.CreateForAddress(serverReference.Address, appliesTo, _gridClient.IsGridAddressEnabled(serverReference.Address), true) : GridManagementRow.CreateForNode(node, appliesTo, _gridClient.IsGridAddressEnabled(serverReference.Address));
            allRows.Add(rowForNode);
        }
    }
}
