/*
 * Keeps the distributed processing window's grid management view in step with the grid client and
 * the configured grid server addresses. The constructor subscribes to configuration, node,
 * snapshot, selection and system events. Most handlers call the inherited RefreshData, while node
 * status and error-read events go through an address-based path that publishes only when the tree
 * is open. Rows come from the configured server references, matched to live nodes by address,
 * sorted by the inherited sort order and published as a GridManagementUpdateEvent. The selected
 * node address is remembered so that node's activity and error rows can be republished as a
 * separate state event whenever it changes.
 */
namespace nCrunch.VSAddIn.UI.GridManagement
{
    using System.Collections.Generic;
    using System.Linq;
    using nCrunch.Client.Grid;
    using nCrunch.Client.Model.ModelEvents;
    using nCrunch.Common;
    using nCrunch.Core;
    using nCrunch.Core.Configuration;
    using nCrunch.Core.Events;
    using nCrunch.Core.Grid;
    using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
    using nCrunch.VSAddIn.UI.TreeGridControl;

    public class GridManagementSynchroniser : DataAwareWindowSynchroniser<DistributedProcessingWindow>
    {
        private readonly IGridClient gridClient;
        private readonly GridServerAddressConfiguration gridServerAddressConfiguration = new GridServerAddressConfiguration();
        /// <summary>
        /// Set only when a node is selected and compared with incoming addresses to decide whether
        /// the detail lists must be republished; while null, PublishNodeState sends empty lists.
        /// </summary>
        private GridAddress selectedAddress;

        public GridManagementSynchroniser()
        {
            gridClient = ServiceLocator.Get<IGridClient>();

            EventRouter.SubscribeTo<GridAddressConfigAddedEvent>(HandleRouted, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<GridAddressConfigRemovedEvent>(HandleRouted, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<GridClientNodeStatusUpdatedEvent>(HandleRouted, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<SnapshotAddedEvent>(HandleRouted, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<GridNodeAddedEvent>(HandleRouted, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(HandleRouted);
            EventRouter.SubscribeTo<GridManagementNodeSelectedEvent>(HandleRouted);
            EventRouter.SubscribeTo<GridNodeErrorsReadEvent>(HandleRouted);
            EventRouter.SubscribeTo<SystemDisabledEvent>(HandleRouted);
        }

        /// <summary>
        /// Marks every error of the node as read before republishing, so the node's row and, if it
        /// is selected, its error list show the change.
        /// </summary>
        private void HandleRouted(GridNodeErrorsReadEvent e)
        {
            var errors = gridClient.GetNodeByAddress(e.NodeAddress).Errors;
            errors.Do(err => err.HasBeenRead = true);
            HandleRouted(e.NodeAddress);
        }

        /// <summary>
        /// If the removed node was the selected one, its state is republished, which yields empty
        /// lists once the client no longer returns a node for that address.
        /// </summary>
        private void HandleRouted(GridNodeRemovedEvent e)
        {
            RefreshData();

            if (e.NodeAddress == selectedAddress)
                PublishNodeState(e.NodeAddress);
        }

        /// <summary>
        /// Builds rows without matching live nodes, so each configured address shows as a plain
        /// address row, and clears both detail lists with empty collections.
        /// </summary>
        private void HandleRouted(SystemDisabledEvent e)
        {
            EventRouter.Publish(CreateUpdateEvent(false));
            EventRouter.Publish(new GridManagementNodeStateUpdateEvent(new NodeActivityRow[0], new ExpandedRowCollection(new NodeActivityRow[0]), new NodeErrorRow[0], new ExpandedRowCollection(new NodeErrorRow[0])));
        }

        private void HandleRouted(GridManagementNodeSelectedEvent e)
        {
            selectedAddress = e.NodeAddress;
            PublishNodeState(e.NodeAddress);
        }

        /// <summary>
        /// _treeOpen comes from the base synchroniser; while it is false, status changes publish
        /// nothing, not even for the selected node.
        /// </summary>
        private void HandleRouted(GridAddress address)
        {
            if (!_treeOpen)
                return;

            EventRouter.Publish(CreateUpdateEvent());

            if (address == selectedAddress)
                PublishNodeState(address);
        }

        private void PublishNodeState(GridAddress address)
        {
            // A null address or an address with no known node leaves both lists empty rather than
            // failing.
            var node = address == null ? null : gridClient.GetNodeByAddress(address);

            IList<NodeActivityRow> grids = new NodeActivityRow[0];
            IList<NodeErrorRow> errors = new NodeErrorRow[0];

            if (node != null)
            {
                grids =
                    node.Activities
                        .Select(g => new NodeActivityRow(g))
                        .ToList();

                errors =
                    node.Errors.Select(g => new NodeErrorRow(g))
                        .ToList();
            }

            EventRouter.Publish(new GridManagementNodeStateUpdateEvent(grids, new ExpandedRowCollection(grids.Cast<TreeGridRow>().ToArray()), errors, new ExpandedRowCollection(errors.Cast<TreeGridRow>().ToArray())));
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            return CreateUpdateEvent(true);
        }

        /// <summary>
        /// With includeEnabled false no node lookup is done in AddRow. The local machine row is
        /// added only when at least one server reference exists, so zero references give an empty
        /// row list. ToDictionary throws if two nodes share an address.
        /// </summary>
        private RoutedEvent CreateUpdateEvent(bool includeEnabled)
        {
            var rows = new List<GridManagementRow>();
            var nodesAtAddress = gridClient.GetNodes().ToDictionary(n => n.Address);
            var serverReferences = gridServerAddressConfiguration.GetGridServerReferences();

            if (serverReferences.Count > 0)
            {
                rows.Add(GridManagementRow.CreateForLocalMachine(gridClient.IsGridAddressEnabled(GridAddress.Local)));
            }

            foreach (var reference in serverReferences)
                AddRow(includeEnabled, nodesAtAddress, reference, rows, reference.AppliesTo);

            var rowCollection = rows.Cast<TreeGridRow>().ToList();
            // Only this copy is sorted; the rows list handed to the event keeps its insertion
            // order, local machine first.
            rowCollection = TreeGridRow.SortRows(rowCollection, _dataSortOrder);

            var newDataCollection = new ExpandedRowCollection(rowCollection);
            return new GridManagementUpdateEvent(rows, newDataCollection);
        }

        /// <summary>
        /// Without a matching node, or with node lookup switched off, the row is built from the
        /// address alone; the enabled state comes from the grid client either way.
        /// </summary>
        private void AddRow(bool includeEnabledFlag, Dictionary<GridAddress, ClientNode> nodesAtAddress, GridServerReference reference, List<GridManagementRow> rows, GridServerAppliesTo appliesTo)
        {
            ClientNode node = null;
            if (includeEnabledFlag)
                node = nodesAtAddress.TryGet(reference.Address);

            GridManagementRow row;
            if (node == null)
                row = GridManagementRow.CreateForAddress(reference.Address, appliesTo, gridClient.IsGridAddressEnabled(reference.Address));
            else
                row = GridManagementRow.CreateForNode(node, appliesTo, gridClient.IsGridAddressEnabled(reference.Address));

            rows.Add(row);
        }

        private void HandleRouted(GridAddressConfigAddedEvent e)
        {
            RefreshData();
        }

        private void HandleRouted(GridAddressConfigRemovedEvent e)
        {
            RefreshData();
        }

        /// <summary>
        /// Status updates take the address path, which is skipped while the tree is closed, unlike
        /// the full refresh used by the other events.
        /// </summary>
        private void HandleRouted(GridClientNodeStatusUpdatedEvent e)
        {
            HandleRouted(e.Address);
        }

        private void HandleRouted(SnapshotAddedEvent e)
        {
            RefreshData();
        }

        private void HandleRouted(GridNodeAddedEvent e)
        {
            RefreshData();
        }
    }
}
