/*
 * Keeps at most one GridConnection and numbers every connection attempt with a socket id drawn
 * from a counter shared by all instances. Connect and Dispose both close the current connection
 * and take a new id under the lock. The connecting thread keeps its connection only if its id is
 * still current, so a superseded attempt disposes itself. Outcomes and node messages are published
 * through EventRouter tagged with the attempt's id. The sent-message total survives reconnections
 * because each closed connection's count is added to it.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>
    /// A grid client's connection to one grid node. Connect returns at once: the socket is opened
    /// and authenticated on a thread of its own, and the outcome and the node's messages arrive as
    /// NetworkClient events carrying this connection's socket id.
    /// </summary>
    public class NetworkClient : INetworkClient
    {
        /// <summary>
        /// The counter is static, so ids do not repeat across instances in the process.
        /// </summary>
        private static int _lastSocketId;

        private readonly object _lockHandle = new object();
        private string _accessKey;
        private bool _useEncryption;
        private string _publicKeyHash;
        private GridConnection _connection;
        private long _numberOfMessagesSentOnEarlierSockets;

        public int SocketId { get; private set; }

        public long NumberOfNetworkMessagesSent
        {
            get
            {
                // _connection is read once into a local because another thread may set it to null
                // between the check and the use.
                var connection = _connection;
                return _numberOfMessagesSentOnEarlierSockets + (connection == null ? 0 : connection.NumberOfMessagesSent);
            }
        }

        public DateTime LastMessageReceivedTime
        {
            get
            {
                var connection = _connection;
                return connection == null ? DateTime.MinValue : connection.LastMessageReceivedTime;
            }
        }

        public void SetAccessKey(string accessKey)
        {
            _accessKey = accessKey;
        }

        public void SetSecurity(bool useEncryption, string publicKeyHash)
        {
            _useEncryption = useEncryption;
            _publicKeyHash = publicKeyHash;
        }

        public void Connect(GridAddress address, SerializationContract serializationContract)
        {
            int socketId;
            lock (_lockHandle)
            {
                closeConnection();
                // The id is taken under the lock together with closing the old connection, so the
                // connect thread checks against the latest attempt.
                socketId = SocketId = Interlocked.Increment(ref _lastSocketId);
            }

            new Thread(() => connect(address, serializationContract, socketId)) { IsBackground = true, Name = "Grid connect " + address }.Start();
        }

        private void connect(GridAddress address, SerializationContract serializationContract, int socketId)
        {
            GridConnection connection;
            try
            {
                var socket = new TcpClient();
                // Turns off Nagle batching so small grid messages are sent at once.
                socket.NoDelay = true;
                socket.Connect(address.HostOrIp, address.Port);
                var networkStream = socket.GetStream();
                using (var deadline = new GridHandshakeDeadline(networkStream))
                {
                    var stream = GridTransportSecurity.AuthenticateClient(networkStream, _useEncryption, _publicKeyHash, _accessKey);
                    deadline.Complete();
                    // This side writes uncompressed frames, but compressed frames from the node
                    // are still inflated on receipt.
                    connection = new GridConnection(socket, stream, address, serializationContract, false);
                }
            }
            catch (Exception e)
            {
                Logger.LogLine("Unable to connect to grid node " + address + ": " + e.Message);
                // A failed attempt is published with its own id even if a newer attempt has begun;
                // listeners tell them apart by SocketId.
                EventRouter.Publish(new NetworkClientDisconnectedEvent(address, socketId, e.Message));
                return;
            }

            lock (_lockHandle)
            {
                // A newer Connect or a Dispose has replaced this socket meanwhile.
                if (socketId != SocketId)
                {
                    // This connection was never started, so it has no close callback and publishes
                    // no Disconnected event.
                    connection.Dispose();
                    return;
                }

                _connection = connection;
            }

            // Published before Start launches the receive thread, so Connected precedes every
            // message event of this socket.
            EventRouter.Publish(new NetworkClientConnectedEvent(address, socketId));
            // Only NodeMessage instances are forwarded, and the null handler factory makes any
            // file data be read and dropped. Once started, replacing or disposing the connection
            // publishes Disconnected for its old id with a null reason.
            connection.Start(
                message =>
                {
                    var nodeMessage = message as NodeMessage;
                    if (nodeMessage != null)
                        EventRouter.Publish(new NetworkClientMessageReceivedEvent(address, socketId, nodeMessage));
                },
                () => null,
                failureMessage => EventRouter.Publish(new NetworkClientDisconnectedEvent(address, socketId, failureMessage)));
        }

        /// <summary>
        /// Messages sent before the connection is up are dropped, as the client sends nothing until
        /// the node has described itself.
        /// </summary>
        public void SendMessage(ClientMessage message)
        {
            var connection = _connection;
            if (connection == null)
            {
                Logger.LogLine("Dropping " + message + ": not connected to a grid node");
                return;
            }

            connection.SendMessage(message);
        }

        private void closeConnection()
        {
            var connection = _connection;
            _connection = null;
            if (connection != null)
            {
                // Runs under the lock; the count is added before Dispose so messages sent so far
                // stay in the total.
                _numberOfMessagesSentOnEarlierSockets += connection.NumberOfMessagesSent;
                connection.Dispose();
            }
        }

        public void Dispose()
        {
            lock (_lockHandle)
            {
                closeConnection();
                // Makes a connection still being opened drop itself.
                SocketId = Interlocked.Increment(ref _lastSocketId);
            }
        }
    }
}
