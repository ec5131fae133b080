/*
 * Tracks the remote grid nodes this client is configured to use, one per address, and drives their
 * connection lifecycle from events on the event router. Nodes are created when the engine is
 * enabled or an address is added, but they connect only once all projects are added. A node
 * becomes active when its description message arrives, and only active nodes receive snapshot
 * updates, queue notifications and remote data requests. Disconnecting, deactivating or disabling
 * a node replaces it with a fresh, unconnected node at the same address that keeps the old node's
 * errors and disconnect time. A timer then retries the connection, within the configured delay and
 * attempt limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.ChangeTracking;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Client.Settings;
using nCrunch.Core.Threading;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Core.Grid.Messages;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.TestExecution;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.Grid
{
    /// <summary>
    /// Shared state is the map of every known node by address and the subset of nodes that have
    /// described themselves.
    /// </summary>
    public class GridClient : IGridClient
    {
        /// <summary>
        /// Set by AllProjectsAddedEvent and cleared on disable. Nodes may exist before this is
        /// true, but they are only connected and sent snapshots once it is.
        /// </summary>
        private bool _allProjectsAreAdded;
        /// <summary>
        /// Gates addGridNodeAddress, so configuration events that arrive while the system is
        /// disabled create no nodes.
        /// </summary>
        private bool _systemEnabled;

        /// <summary>
        /// One node per address, whether connected or not. deactivateNode swaps the entry for a new
        /// ClientNode, so a reference held elsewhere may no longer be the object stored here.
        /// </summary>
        private readonly IDictionary<GridAddress, ClientNode> _allGridNodesByRemoteAddress = new Dictionary<GridAddress, ClientNode>();
        /// <summary>
        /// Nodes that have sent a NodeDescriptionMessage. Entries leave this set only through
        /// removeNode.
        /// </summary>
        private readonly HashSet<ClientNode> _activeGridNodes = new HashSet<ClientNode>();
        /// <summary>
        /// Addresses with a pending reconnection timer, so repeated disconnects during the delay
        /// schedule only one retry.
        /// </summary>
        private readonly HashSet<GridAddress> _reconnectionsInProgress = new HashSet<GridAddress>();
        /// <summary>
        /// Disconnect count per address, compared with GridMaxReconnectionAttempts in
        /// onGridNodeDisconnect.
        /// </summary>
        private readonly Dictionary<GridAddress, int> _reconnectionsAttempts = new Dictionary<GridAddress, int>();

        public GridClient()
        {
            EventRouter.SubscribeTo<EngineEnabledEvent>(_ => enable());
            EventRouter.SubscribeTo<SystemDisabledEvent>(_ => disable());
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(_ => allProjectsAdded());

            EventRouter.SubscribeTo<NetworkClientMessageReceivedEvent>(networkClientMessageReceived);
            EventRouter.SubscribeTo<TaskRequeuedEvent>(_ => processingQueueUpdated(), default(EventSubscriptionThread), null, 500);
            EventRouter.SubscribeTo<TaskQueuedEvent>(_ => processingQueueUpdated(), default(EventSubscriptionThread), null, 500);
            EventRouter.SubscribeTo<TaskAbortedEvent>(_ => processingQueueUpdated(), default(EventSubscriptionThread), null, 500);
            EventRouter.SubscribeTo<TaskProcessedEvent>(_ => processingQueueUpdated(), default(EventSubscriptionThread), null, 500);
            EventRouter.SubscribeTo<GridAddressConfigAddedEvent>(e => addGridNodeAddress(e.ServerReference));
            EventRouter.SubscribeTo<GridAddressConfigRemovedEvent>(e => removeGridNodeAddress(e.Address));
            // The key filter limits this subscription to changes of the DisabledNodes setting.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(_ => disabledNodesChanged(), key: ServiceLocator.Get<ClientSettings>().DisabledNodes.Id);
            EventRouter.SubscribeTo<AdditionalFilesToIncludeChangedEvent>(sendAdditionalFilesToInclude);
            EventRouter.SubscribeTo<RequestCancelledEvent>(requestCancelled);
            EventRouter.SubscribeTo<TaskPlanReassignedEvent>(taskPlanReassigned);

            EventRouter.SubscribeTo<RdiRemoteDataRequestedEvent<RdiReadScopeFrameRequest>>(remoteScopeFrameRequested);
            EventRouter.SubscribeTo<RdiRemoteDataRequestedEvent<RdiReadScopeFrameCountRequest>>(remoteScopeFrameCountRequested);
            EventRouter.SubscribeTo<RdiRemoteDataRequestedEvent<RdiReadScopeTablesRequest>>(remoteScopeTablesRequested);
            EventRouter.SubscribeTo<RdiRemoteDataRequestedEvent<RdiReadDataValuesRequest>>(remoteDataValuesRequested);
        }

        private void requestCancelled(RequestCancelledEvent e)
        {
            // Iterates a copy of the values, so a handler that changes the dictionary cannot break
            // the enumeration. Every known node is told, not only active ones.
            foreach (var node in _allGridNodesByRemoteAddress.Values.ToArray())
                node.RequestCancelled(e.RequestId);
        }

        private void sendAdditionalFilesToInclude(AdditionalFilesToIncludeChangedEvent e)
        {
            foreach (var node in _allGridNodesByRemoteAddress.Values.ToArray())
            {
                // Created and modified files go through the same send call; deleted files go
                // through the delete call.
                node.SendAdditionalFilesToInclude(e.CreatedFiles);
                node.SendAdditionalFilesToInclude(e.ModifiedFiles);
                node.DeleteAdditionalFilesToInclude(e.DeletedFiles);
            }
        }

        private void enable()
        {
            _systemEnabled = true;

            var gridServerAddresses = new GridServerAddressConfiguration(true);

            // Each configured address goes through addGridNodeAddress, which connects the node
            // only if projects were already added.
            foreach (var nodeAddress in gridServerAddresses.GetGridServerReferences())
                addGridNodeAddress(nodeAddress);
        }

        private void disable()
        {
            Logger.LogLine("System disabled - closing all {0} connections to remote grid nodes", _allGridNodesByRemoteAddress.Count);

            // Cleared first so that nothing started during teardown connects. The next
            // AllProjectsAddedEvent sets it again.
            _allProjectsAreAdded = false;

            // removeNode announces removal and aborts processing only for described nodes, then
            // cleans up every node. The dictionary is cleared afterwards, so it is enumerated
            // through a copy.
            _allGridNodesByRemoteAddress.Values.ToArray().Do(removeNode);
            _allGridNodesByRemoteAddress.Clear();
            _activeGridNodes.Clear();

            _systemEnabled = false;
        }

        private void disabledNodesChanged()
        {
            // Compares each node's IsEnabled flag with the setting. An enabled node that is now
            // listed is deactivated, which stores a replacement whose IsEnabled is false. An
            // unlisted disabled node is enabled and connected without checking
            // _allProjectsAreAdded.
            var disabledNodes = ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().ToHashSet();

            foreach (var gridNode in _allGridNodesByRemoteAddress.Values.ToArray())
            {
                bool shouldBeDisabled = disabledNodes.Contains(gridNode.Address);

                if (gridNode.IsEnabled)
                {
                    if (shouldBeDisabled)
                    {
                        deactivateNode(gridNode.Address);
                        EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(gridNode.Address));
                    }
                }
                else 
                {
                    if (!shouldBeDisabled)
                    {
                        gridNode.IsEnabled = true;
                        gridNode.Connect();
                        EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(gridNode.Address));
                    }
                }
            }

            EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
        }

        private void taskPlanReassigned(TaskPlanReassignedEvent e)
        {
            // Finds the active node whose description id matches the node id of the originally
            // planned lane. Only the first match is told, and duplicate ids are rejected when
            // descriptions arrive.
            foreach (var client in _activeGridNodes)
            {
                if (client.Description != null && client.Description.Id == e.OriginallyPlannedProcessingLane.NodeId)
                {
                    client.HandleTaskPlanReassignment(e.Task.TaskId, e.OriginallyPlannedProcessingLane.LaneId);
                    break;
                }
            }
        }

        private void addGridNodeAddress(AppliedGridServerReference nodeReference)
        {
            if (!_systemEnabled)
                return;
                
            // A repeated address reuses its existing node instead of creating a second one.
            ClientNode client = _allGridNodesByRemoteAddress.TryGet(nodeReference.Address);

            if (client == null)
            {
                client = createNode(nodeReference);
                _allGridNodesByRemoteAddress[nodeReference.Address] = client;
            }

            // If projects are not yet added or the node is disabled, allProjectsAdded or
            // disabledNodesChanged connects it later.
            if (_allProjectsAreAdded && client.IsEnabled)
            {
                client.Connect();
            }
        }

        private ClientNode createNode(AppliedGridServerReference nodeReference)
        {
            var client = new ClientNode(nodeReference);
            
            client.OnDisconnect += onGridNodeDisconnect;
            // The enabled flag is fixed from the settings at creation. Later changes arrive
            // through disabledNodesChanged.
            client.IsEnabled = !nodeIsDisabled(client.Address);

            return client;
        }

        private bool nodeIsDisabled(GridAddress gridAddress)
        {
            return ServiceLocator.Get<ClientSettings>().DisabledNodes.Get().Contains(gridAddress);
        }

        private void removeGridNodeAddress(GridAddress nodeAddress)
        {
            ClientNode client = _allGridNodesByRemoteAddress.TryGet(nodeAddress);

            if (client != null)
            {
                // deactivateNode stores a fresh replacement under this address, so the entry is
                // read again to remove and clean up that replacement rather than the old node.
                deactivateNode(nodeAddress);
                client = _allGridNodesByRemoteAddress.TryGet(nodeAddress) ?? client;
                _allGridNodesByRemoteAddress.Remove(nodeAddress);

                removeNode(client);
            }

            // Published even when the address was unknown.
            EventRouter.Publish(new ProcessingQueueWorkStatusChangedEvent());
        }

        private void allProjectsAdded()
        {
            _allProjectsAreAdded = true;

            foreach (var gridNode in _allGridNodesByRemoteAddress.Values.ToArray())
            {
                if (gridNode.IsEnabled)
                    gridNode.Connect();
            }
        }

        private void networkClientMessageReceived(NetworkClientMessageReceivedEvent e)
        {
            var node = _allGridNodesByRemoteAddress.TryGet(e.RemoteAddress);

            // Ignores unknown addresses and messages whose socket id differs from the stored
            // node's. A replaced node does not share its predecessor's connection.
            if (node == null || node.SocketId != e.SocketId)
                return;

            if (e.Message is NodeDescriptionMessage msg)
            {
                // Another address already reports the same node id. This address is deactivated
                // and a global error is raised instead of activating a second copy of the node.
                if (_allGridNodesByRemoteAddress.Values.Any(n => n.Address != e.RemoteAddress && n.Description != null && n.Description.Id == msg.Description.Id))
                {
                    deactivateNode(e.RemoteAddress);
                    ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Duplicate connection to grid node '" + msg.Description.Id + "' detected", "NCrunch has been configured with multiple connections to the same grid node ('" + msg.Description.Id + "').  This is probably a mistake in your client configuration.  Please remove one of the duplicate addresses from your configuration.", true));
                    return;
                }

                // Added to the active set before ProcessNodeDescription fills in Description.
                _activeGridNodes.Add(node);

                node.ProcessNodeDescription(msg);

                EventRouter.Publish(new GridNodeAddedEvent(node.Description.Id, node.Address));

                // A node that describes itself before projects are added gets no snapshot here.
                if (_allProjectsAreAdded)
                    node.SendSnapshot();

                // IsConnecting is cleared through a queued core action rather than inline.
                QueuedActionHandler.QueueCoreAction(() => node.IsConnecting = false);
            }
            else if (node.Description != null && e.Message is NodeMessage msg2)
                node.ProcessMessage(msg2);
        }

        private void processingQueueUpdated()
        {
            // Only active nodes are told about queue changes.
            foreach (var client in _activeGridNodes)
            {
                client.NotifyProcessingQueueUpdated();
            }
        }

        private void onGridNodeDisconnect(ClientNode node, string failureMessage)
        {
            var connectionFailureError = new CapturedError(null)
            {
                Message = "Connection Failure: " + failureMessage,
                ReportedAt = DateTime.UtcNow,
                ShowErrorIcon = false
            };

            // Drops earlier connection-failure errors by their message prefix, so the node carries
            // at most one.
            node.Errors.RemoveAll(_ => _.Message.StartsWith("Connection Failure: "));

            // A disabled address gets no error and no retry.
            if (nodeIsDisabled(node.Address))
                return;

            node.Errors.Add(connectionFailureError);

            var maxReconnectionAttempts = ServiceLocator.Get<ClientSettings>().GridMaxReconnectionAttempts.Get();

            // Attempt counting applies only when the limit is positive. For example, with a limit
            // of 3, disconnects 1 to 3 go on to reconnect. The fourth makes the count 4, which is
            // greater than 3, so the node is given up.
            if (maxReconnectionAttempts > 0)
            {
                if (!_reconnectionsAttempts.ContainsKey(node.Address))
                    _reconnectionsAttempts.Add(node.Address, 1);
                else
                    _reconnectionsAttempts[node.Address]++;

                if (_reconnectionsAttempts[node.Address] > maxReconnectionAttempts)
                {
                    removeNodeForTooManyAttemptsNode(node.Address);
                    return;
                }
            }

            // The node passed in is replaced here. It was given the new error first, so
            // deactivateNode copies that error to the replacement.
            deactivateNode(node.Address);

            var reconnectionDelayInSeconds = (int)ServiceLocator.Get<ClientSettings>().GridReconnectionDelayInSeconds.Get();

            // A delay of zero means no automatic reconnection.
            if (reconnectionDelayInSeconds > 0 && !_reconnectionsInProgress.Contains(node.Address))
            {
                _reconnectionsInProgress.Add(node.Address);
                // The timer callback is queued as a core action. It looks the node up by address
                // again, because the stored node may have been replaced or removed in the
                // meantime.
                ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(new TimeSpan(0, 0, reconnectionDelayInSeconds), () =>
                    QueuedActionHandler.QueueCoreAction(() =>
                        {
                            _reconnectionsInProgress.Remove(node.Address);

                            var nodeToConnect = _allGridNodesByRemoteAddress.TryGet(node.Address);
                            // Skips the retry if the address was removed or the stored node is
                            // already active.
                            if (nodeToConnect == null || nodeToConnect.IsActive)
                                return;

                            nodeToConnect.Connect();
                        }), repeat: false);
            }
        }

        private void removeNodeForTooManyAttemptsNode(GridAddress address)
        {
            var gridNodeToRemover = _allGridNodesByRemoteAddress.TryGet(address);

            if (gridNodeToRemover == null)
                return;
            
            // Detaches the disconnect handler from the current node. The replacement made by
            // deactivateNode gets the handler again from createNode but is never connected here.
            gridNodeToRemover.OnDisconnect = null;

            if (gridNodeToRemover.IsEnabled)
            {
                deactivateNode(gridNodeToRemover.Address);

                EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(gridNodeToRemover.Address));
            }
        }

        private void removeNode(ClientNode node)
        {
            // Only described nodes were announced with GridNodeAddedEvent, so only they get the
            // matching removal event, leave the active set and abort processing.
            if (node.Description != null)
            {
                EventRouter.Publish(new GridNodeRemovedEvent(node.Description.Id, node.Address));
                _activeGridNodes.Remove(node);

                node.AbortProcessing();
            }

            node.CleanUp();
        }

        private void deactivateNode(GridAddress address)
        {
            var nodeToDeactivate = _allGridNodesByRemoteAddress.TryGet(address);

            if (nodeToDeactivate == null)
                return;

            // The replacement is built from the same server reference, with IsEnabled recomputed
            // from the settings. It copies LastDisconnected and the errors so that status views
            // keep them.
            var clientNode = createNode(nodeToDeactivate.ServerReference);
            clientNode.LastDisconnected = nodeToDeactivate.LastDisconnected;
            foreach (var error in nodeToDeactivate.Errors)
                clientNode.Errors.Add(error);

            removeNode(nodeToDeactivate);

            // The entry is overwritten only after the old node has been removed and cleaned up.
            _allGridNodesByRemoteAddress[address] = clientNode;

            EventRouter.Publish(new GridClientNodeStatusUpdatedEvent(address));
        }

        private static string getDisconnectionError(GridNodeId nodeId)
        {
            return "Test log is stored on a disconnected grid node (" + nodeId + ") and is currently inaccessible";
        }

        private void remoteScopeFrameRequested(RdiRemoteDataRequestedEvent<RdiReadScopeFrameRequest> e)
        {
            // Remote data requests go to the active node with the requested id. Unlike
            // CheckTestCanBeExecutedByNode, Description is read here without a null check.
            var matchingNode = _activeGridNodes.FirstOrDefault(n => n.Description.Id == e.NodeId);

            if (matchingNode == null)
            {
                // With no such node, an error result is published at once under the request's
                // correlation id, so the requester still receives a response.
                EventRouter.Publish(new RdiRemoteDataProvidedEvent<ResolvedScopeFrame>(
                    RdiQueryResult<ResolvedScopeFrame>.CreateErrorResult(getDisconnectionError(e.NodeId)),
                    e.NodeId, e.CorrelationId));

                return;
            }

            matchingNode.RequestRdiTestData(e.Request);
        }

        private void remoteScopeFrameCountRequested(RdiRemoteDataRequestedEvent<RdiReadScopeFrameCountRequest> e)
        {
            var matchingNode = _activeGridNodes.FirstOrDefault(n => n.Description.Id == e.NodeId);

            if (matchingNode == null)
            {
                EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiResolvedScopeFrameCount>(
                    RdiQueryResult<RdiResolvedScopeFrameCount>.CreateErrorResult(getDisconnectionError(e.NodeId)),
                    e.NodeId, e.CorrelationId));

                return;
            }

            matchingNode.RequestRdiTestData(e.Request);
        }

        private void remoteDataValuesRequested(RdiRemoteDataRequestedEvent<RdiReadDataValuesRequest> e)
        {
            var matchingNode = _activeGridNodes.FirstOrDefault(n => n.Description.Id == e.NodeId);

            if (matchingNode == null)
            {
                EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiReadDataValuesResponse>(
                    RdiQueryResult<RdiReadDataValuesResponse>.CreateErrorResult(getDisconnectionError(e.NodeId)),
                    e.NodeId, e.CorrelationId));

                return;
            }

            matchingNode.RequestRdiTestData(e.Request);
        }

        private void remoteScopeTablesRequested(RdiRemoteDataRequestedEvent<RdiReadScopeTablesRequest> e)
        {
            var matchingNode = _activeGridNodes.FirstOrDefault(n => n.Description.Id == e.NodeId);

            if (matchingNode == null)
            {
                EventRouter.Publish(new RdiRemoteDataProvidedEvent<RdiReadScopeTablesResponse>(
                    RdiQueryResult<RdiReadScopeTablesResponse>.CreateErrorResult(getDisconnectionError(e.NodeId)),
                    e.NodeId, e.CorrelationId));

                return;
            }

            // Scope-table requests use a separate node call that also takes the correlation id.
            matchingNode.RequestRdiScopeTables(e.Request, e.CorrelationId);
        }

        public IList<ClientNode> GetNodes()
        {
            // Returns a new list, so callers may hold it while the dictionary changes.
            return _allGridNodesByRemoteAddress.Values.ToList();
        }

        public ClientNode GetNodeByAddress(GridAddress nodeAddress)
        {
            return _allGridNodesByRemoteAddress.TryGet(nodeAddress);
        }

        public bool CheckTestCanBeExecutedByNode(GridNodeId nodeId, ModelTest test)
        {
            SelectorNode testFilter;
            CapabilitySet capabilities;

            // Local execution uses the client's test filter and the core capability settings.
            // Remote execution uses the matching node's filter and described capabilities.
            if (nodeId == GridNodeId.Local)
            {
                testFilter = ServiceLocator.Get<ClientSettings>().TestFilter.Get();
                capabilities = ServiceLocator.Get<CoreSettings>().Capabilities.Get();
            }
            else
            {
                var matchingNode = _activeGridNodes.FirstOrDefault(a => a.Description != null && a.Description.Id == nodeId);
                // An unknown or inactive remote node can execute nothing.
                if (matchingNode == null)
                    return false;

                testFilter = matchingNode.TestFilter;
                capabilities = matchingNode.Description.Capabilities;
            }

            // A null filter admits every test. Otherwise the test must match the filter and the
            // capabilities must cover what the test requires.
            if (testFilter != null && !testFilter.Evaluate(test))
                return false;

            return capabilities.IsCapableOf(test.DiscoveryData.RequiredCapabilities);
        }

        public bool IsGridAddressEnabled(GridAddress nodeAddress)
        {
            return !nodeIsDisabled(nodeAddress);
        }

        public bool IsLocalProcessingAllowed()
        {
            // With no grid nodes configured, local processing is allowed regardless of the
            // DisabledNodes setting.
            if (_allGridNodesByRemoteAddress.Count == 0)
                return true;

            return !nodeIsDisabled(GridAddress.Local);
        }

        public bool ConnectionsAreInProgress()
        {
            return _allGridNodesByRemoteAddress.Values.Any(g => g.IsConnecting);
        }

        public IList<ClientNode> GetRecentlyDisconnectedNodes()
        {
            // Nodes that are not active and disconnected within the last minute.
            var activityBoundary = CurrentDate.UtcNow.AddMinutes(-1);
            return (from n in _allGridNodesByRemoteAddress.Values where !n.IsActive && n.LastDisconnected > activityBoundary select n).ToList();
        }

        public IList<GridNodeId> GetActiveGridNodeIds()
        {
            return _activeGridNodes.Select(n => n.Description.Id).ToList();
        }

        public IList<ClientNode> GetActiveNodes()
        {
            return _activeGridNodes.ToList();
        }

        public int GetTotalNodeCount()
        {
            // Counts enabled nodes, connected or not.
            return _allGridNodesByRemoteAddress.Values.Count(n => n.IsEnabled);
        }

        public int GetNumberOfGridTasksInProgress()
        {
            return _activeGridNodes.Sum(n => n.GetNumberOfGridTasksInProgress());
        }

        public int GetTotalGridCapacity()
        {
            // Sums MaxThreadsPerLane over every lane of each active node that is available for
            // work. For example, a node with lanes of 4 and 2 threads adds 6.
            return _activeGridNodes.Where(n => n.IsAvailableForWork).Sum(n => n.Description.MaxThreadsPerLane.Sum());
        }

        public void SynchroniseReferencedAssemblyUpdate(FilePath referenceFilePath, int snapshotVersion, Hash hash)
        {
            // Snapshot changes go to active nodes only. A node that activates later receives the
            // full snapshot in networkClientMessageReceived instead.
            foreach (var client in _activeGridNodes)
                client.SynchroniseReferencedAssemblyUpdate(referenceFilePath, snapshotVersion, hash);
        }

        public void SynchroniseComponentMemberUpdate(SnapshotComponentMember member, int snapshotVersion)
        {
            foreach (var client in _activeGridNodes)
                client.SynchroniseComponentMemberUpdate(member, snapshotVersion);
        }

        public void AddComponent(SnapshotComponent newComponent, int snapshotVersion)
        {
            foreach (var client in _activeGridNodes)
                client.AddComponent(newComponent, snapshotVersion);
        }

        public void RemoveComponent(ComponentUniqueName uniqueName, int snapshotVersion)
        {
            foreach (var client in _activeGridNodes)
                client.RemoveComponent(uniqueName, snapshotVersion);
        }
    }
}
