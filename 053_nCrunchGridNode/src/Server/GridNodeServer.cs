/*
 * Runs the listening side of the node. Start loads the identity and access key, subscribes to
 * network and task events, then starts the network server. Each client that connects gets a
 * ServerNode, kept by address in a dictionary. The client is sent the node description, current
 * activities and tasks running for other clients. Later messages and file transfers from that
 * address are passed to its ServerNode. Task start and completion are announced to the other
 * clients, and completion also makes their nodes ask for work. Dispose stops the server once and
 * cleans up the server nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.Settings;
using nCrunch.GridNode.Recycler;

namespace nCrunch.GridNode
{
    /// <summary>
    /// The grid node: listens for grid clients on the configured port, describes the node to each
    /// client that connects and hands the client's traffic to a server node of its own. A client
    /// asking for a restart gets the recycler straight from the network thread.
    /// </summary>
    public class GridNodeServer : IReceivedFileDataHandler
    {
        /// <summary>
        /// Every read and write takes a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<GridAddress, ServerNode> _serverNodesByAddress = new Dictionary<GridAddress, ServerNode>();
        private INetworkServer _networkServer;
        private bool _isDisposed;

        public ushort ListeningPort { get; private set; }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can loop over it without holding the
        /// lock while clients connect or disconnect.
        /// </summary>
        public IList<IServerNode> ActiveServerNodes
        {
            get
            {
                lock (_serverNodesByAddress)
                    return _serverNodesByAddress.Values.Cast<IServerNode>().ToList();
            }
        }

        public void Start()
        {
            var settings = ServiceLocator.Get<GridNodeSettings>();
            ListeningPort = settings.ListeningPort.Get();
            var useEncryption = settings.UseEncryption.Get();

            // The access key is kept on the identity's key, so the identity exists even when
            // connections are not encrypted (except where the key has a file of its own).
            X509Certificate2 identity = null;
            if (useEncryption || !GridNodeAccessKey.IsKeptInFile)
                identity = GridNodeIdentity.LoadOrCreate(GridNodeIdentity.DefaultKeyName);
            var accessKey = GridNodeAccessKey.LoadOrCreate(GridNodeIdentity.DefaultKeyName);

            EventRouter.SubscribeTo<NetworkServerClientConnectedEvent>(clientConnected, EventSubscriptionThread.Current);
            EventRouter.SubscribeTo<NetworkServerClientDisconnectedEvent>(clientDisconnected, EventSubscriptionThread.Current);
            EventRouter.SubscribeTo<NetworkServerMessageReceivedEvent>(messageReceived, EventSubscriptionThread.Current);
            EventRouter.SubscribeTo<NodeTaskStartedEvent>(taskStarted, EventSubscriptionThread.Current);
            EventRouter.SubscribeTo<NodeTaskCompletedEvent>(taskCompleted, EventSubscriptionThread.Current);

            _networkServer = ServiceLocator.Get<INetworkServer>();
            _networkServer.ReceivedFileDataHandler = this;
            _networkServer.AddSpecialMessageHandler<ClientNodeRestartRequestMessage>(() => ServiceLocator.Get<IGridNodeServiceRecycler>().RecycleService());
            // A recycled node may start while the port is still held by the node it replaces.
            _networkServer.Start(ListeningPort, accessKey, GridMessage.GridMessageSerializationContract.Clone(), settings.CompressDataOverNetwork.Get(), 30, useEncryption ? identity : null);
        }

        private GridNodeDescription createDescription()
        {
            var settings = ServiceLocator.Get<GridNodeSettings>();
            var processor = ServiceLocator.Get<INodeTaskProcessor>();
            // Built anew for each client that connects, so the settings and capabilities read at
            // that moment are what the client is told.
            return new GridNodeDescription(new GridNodeId(Environment.MachineName, settings.NodeId.Get()), ServiceLocator.Get<CoreSettings>().Capabilities.Get(),
                processor.GetLaneIdsInReverseCapacityOrder().OrderBy(l => l).Select(l => processor.TotalWorkers).ToArray(), settings.TestFilter.Get(), ServiceLocator.Get<ISystemInfo>());
        }

        private void clientConnected(NetworkServerClientConnectedEvent e)
        {
            var serverNode = new ServerNode(e.RemoteAddress, _networkServer);
            lock (_serverNodesByAddress)
                _serverNodesByAddress[e.RemoteAddress] = serverNode;

            // Messages go out in this order: the description, then one update per tracked
            // activity, then any tasks already running for other clients.
            _networkServer.SendMessage(new NodeDescriptionMessage(createDescription()), e.RemoteAddress);
            // GetActivities is on the concrete tracker, so the registered INodeActivityTracker
            // must be a NodeActivityTracker or the cast throws.
            foreach (var activity in ((NodeActivityTracker)ServiceLocator.Get<INodeActivityTracker>()).GetActivities())
                _networkServer.SendMessage(activity.CreateUpdateMessage(), e.RemoteAddress);

            var tasksForOtherClients = ServiceLocator.Get<INodeTaskProcessor>().GetTasksInProgressExcludingClient(serverNode.ClientDescription);
            // The message is only sent when other clients have tasks in progress.
            if (tasksForOtherClients.Length > 0)
                _networkServer.SendMessage(new NodeTasksStartedForOtherClientsMessage(tasksForOtherClients), e.RemoteAddress);
        }

        private void clientDisconnected(NetworkServerClientDisconnectedEvent e)
        {
            ServerNode serverNode;
            lock (_serverNodesByAddress)
            {
                // Unknown addresses are ignored, so a second disconnect for the same address does
                // nothing. CleanUp runs after the lock is released.
                if (!_serverNodesByAddress.TryGetValue(e.RemoteAddress, out serverNode))
                    return;
                _serverNodesByAddress.Remove(e.RemoteAddress);
            }

            serverNode.CleanUp();
        }

        private ServerNode getServerNode(GridAddress address)
        {
            lock (_serverNodesByAddress)
                return _serverNodesByAddress.TryGet(address);
        }

        private void messageReceived(NetworkServerMessageReceivedEvent e)
        {
            // A failure while handling one message is logged and reported to that client as a user
            // error. The exception does not leave this handler.
            try
            {
                // Messages from an address with no server node are dropped.
                getServerNode(e.RemoteAddress)?.ProcessMessage(e.Message);
            }
            catch (Exception ex)
            {
                Logger.LogLine("Error processing " + e.Message + " from " + e.RemoteAddress + ": " + ex);
                _networkServer.SendMessage(new NodeUserErrorMessage("The grid node failed to process a message from this client", ex.ToString()), e.RemoteAddress);
            }
        }

        private void taskStarted(NodeTaskStartedEvent e)
        {
            // Only clients other than the task's owner are told, matched by address.
            foreach (var serverNode in ActiveServerNodes.Cast<ServerNode>().Where(n => n.Address != e.Task.ClientDescription.Address))
                _networkServer.SendMessage(new NodeTasksStartedForOtherClientsMessage(new[] { e.Task }), serverNode.Address);
        }

        /// <summary>
        /// The owner sends the result; every client may now have threads to ask for work on.
        /// </summary>
        private void taskCompleted(NodeTaskCompletedEvent e)
        {
            // If the owning client has disconnected, there is no server node and the completion is
            // not passed on to it.
            getServerNode(e.ClientDescription.Address)?.TaskCompleted(e);

            foreach (var serverNode in ActiveServerNodes.Cast<ServerNode>().Where(n => n.Address != e.ClientDescription.Address))
            {
                _networkServer.SendMessage(new NodeTaskCompletedForOtherClientMessage(e.Task.TaskId), serverNode.Address);
                serverNode.RequestWork();
            }
        }

        public void SendMessageToAllClients(NodeMessage message)
        {
            // Before Start there is no network server and nothing is sent. The dictionary is also
            // empty until a client connects.
            foreach (var serverNode in ActiveServerNodes.Cast<ServerNode>())
                _networkServer?.SendMessage(message, serverNode.Address);
        }

        /// <summary>
        /// File data is routed by the sender's address. An address with no server node gets a null
        /// location.
        /// </summary>
        public FilePath GetFileDownloadLocation(IClientFileDataMessage message, GridAddress remoteAddress)
        {
            return getServerNode(remoteAddress)?.GetFileDownloadLocation(message);
        }

        public void FileDownloadCompleted(IClientFileDataMessage message, byte[] dataInMemory, GridAddress remoteAddress)
        {
            getServerNode(remoteAddress)?.FileDownloadCompleted(message, dataInMemory);
        }

        public void FileDownloadFailed(IClientFileDataMessage message, GridAddress remoteAddress)
        {
            getServerNode(remoteAddress)?.FileDownloadFailed(message);
        }

        /// <summary>
        /// Stops listening and lets every client go. With cleanUpProcesses the recycler is started
        /// to end the processes this node leaves behind once it has exited (a recycle does that
        /// itself, so it passes false).
        /// </summary>
        public void Dispose(bool cleanUpProcesses)
        {
            // The flag makes repeated calls do nothing.
            if (_isDisposed)
                return;
            _isDisposed = true;

            // The network server is disposed before the server nodes are cleaned up. The nodes
            // stay in the dictionary afterwards.
            _networkServer?.Dispose();
            foreach (var serverNode in ActiveServerNodes.Cast<ServerNode>())
                serverNode.CleanUp();

            if (cleanUpProcesses)
                ServiceLocator.TryGet<IGridNodeServiceRecycler>()?.CleanUpGridNode();
        }
    }
}
