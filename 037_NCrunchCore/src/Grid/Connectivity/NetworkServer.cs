/*
 * Accepts grid clients over TCP and turns their traffic into routed events. Start binds an IPv4
 * listener, retrying while the port is held, and adds an IPv6 one where it can. Each listener then
 * gets a background thread that accepts sockets and hands each socket to its own handshake thread.
 * A connection that authenticates is stored by remote address and announced. It is then started
 * with callbacks that count and dispatch its messages and unregister it when it closes.
 * SendMessage and DropConnection look connections up by address, and Dispose stops the listeners
 * and disposes every registered connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>
    /// The grid node's side of the transport: listens on the port on every IPv4 (and, where the
    /// system has it, IPv6) address, authenticates each client with the access key (and TLS when
    /// an identity is given), then publishes what the clients send as NetworkServer events.
    /// </summary>
    public class NetworkServer : INetworkServer
    {
        /// <summary>
        /// Guards _connectionsByAddress, which the handshake threads, the close callbacks and the
        /// public methods all touch; _specialMessageHandlers is locked on itself instead.
        /// </summary>
        private readonly object _lockHandle = new object();
        /// <summary>
        /// Keyed by IP and port as the server sees them, so two connections from one host stay
        /// apart.
        /// </summary>
        private readonly Dictionary<GridAddress, GridConnection> _connectionsByAddress = new Dictionary<GridAddress, GridConnection>();
        private readonly Dictionary<Type, Action> _specialMessageHandlers = new Dictionary<Type, Action>();
        private string _accessKey;
        private SerializationContract _serializationContract;
        private bool _useCompression;
        private X509Certificate2 _serverIdentity;
        /// <summary>
        /// Changed only through Interlocked and read with Interlocked.Read, so the 64-bit count
        /// stays whole even where a plain long write is not atomic.
        /// </summary>
        private long _numberOfNetworkMessagesReceived;
        /// <summary>
        /// Volatile because accept loops and handshake threads read it without the lock while
        /// Dispose sets it.
        /// </summary>
        private volatile bool _isDisposed;

        public NetworkServer()
        {
            Listeners = new List<TcpListener>();
        }

        public IList<TcpListener> Listeners { get; private set; }

        public IReceivedFileDataHandler ReceivedFileDataHandler { get; set; }

        public long NumberOfNetworkMessagesReceived => Interlocked.Read(ref _numberOfNetworkMessagesReceived);

        /// <summary>
        /// A port still held (e.g. by a node that is being recycled) is retried once a second,
        /// up to bindingAttempts times.
        /// </summary>
        public void Start(ushort listeningPort, string accessKey, SerializationContract serializationContract, bool useCompression, int bindingAttempts, X509Certificate2 serverIdentity = null)
        {
            _accessKey = accessKey;
            _serializationContract = serializationContract;
            _useCompression = useCompression;
            _serverIdentity = serverIdentity;

            // The IPv4 listener is required: if it never binds, Start throws before any thread is
            // started.
            var listener = new TcpListener(IPAddress.Any, listeningPort);
            // With bindingAttempts 3, failures on attempts 1 and 2 each log and sleep a second,
            // and a failure on attempt 3 rethrows; a value of 1 or less rethrows on the first
            // failure.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    listener.Start();
                    break;
                }
                catch (SocketException e)
                {
                    if (attempt >= bindingAttempts)
                        throw;

                    Logger.LogLine("Unable to bind to port " + listeningPort + " (" + e.Message + "), retrying");
                    Thread.Sleep(1000);
                }
            }

            Listeners.Add(listener);

            if (Socket.OSSupportsIPv6)
            {
                var ipv6Listener = new TcpListener(IPAddress.IPv6Any, listeningPort);
                try
                {
                    // IPv6Only keeps this socket from also claiming the IPv4 side of the port,
                    // which the IPv4 listener already holds.
                    ipv6Listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                    ipv6Listener.Start();
                    Listeners.Add(ipv6Listener);
                }
                catch (SocketException e)
                {
                    // IPv6 is optional: a failure here leaves the server listening on IPv4 alone.
                    Logger.LogLine("Not listening for IPv6 connections: " + e.Message);
                }
            }

            foreach (var tcpListener in Listeners)
            {
                var acceptingListener = tcpListener;
                // Background threads, so they do not keep the process alive.
                new Thread(() => acceptConnections(acceptingListener)) { IsBackground = true, Name = "Grid listener " + acceptingListener.LocalEndpoint }.Start();
            }
        }

        private void acceptConnections(TcpListener listener)
        {
            // Listener.Stop in Dispose makes AcceptTcpClient throw; the flag, set before that,
            // keeps this expected exit from being logged.
            while (!_isDisposed)
            {
                TcpClient socket;
                try
                {
                    socket = listener.AcceptTcpClient();
                }
                catch (Exception e)
                {
                    if (!_isDisposed)
                        Logger.LogLine("Grid listener stopped: " + e.Message);
                    return;
                }

                // Each handshake runs on its own thread, so a slow client does not hold up
                // accepting others.
                new Thread(() => authenticateConnection(socket)) { IsBackground = true, Name = "Grid handshake" }.Start();
            }
        }

        private void authenticateConnection(TcpClient socket)
        {
            var endPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
            var remoteAddress = new GridAddress(endPoint.Address.ToString(), (ushort)endPoint.Port);
            GridConnection connection;
            try
            {
                socket.NoDelay = true;
                var networkStream = socket.GetStream();
                using (var deadline = new GridHandshakeDeadline(networkStream))
                {
                    // Complete is called only after AuthenticateServer returns, so a handshake
                    // that throws leaves the deadline uncompleted when it is disposed.
                    var stream = GridTransportSecurity.AuthenticateServer(networkStream, _serverIdentity, _accessKey);
                    deadline.Complete();
                    connection = new GridConnection(socket, stream, remoteAddress, _serializationContract, _useCompression);
                }
            }
            catch (Exception e)
            {
                // Any failure while authenticating or building the connection closes the socket;
                // nothing is registered and no event is published.
                Logger.LogLine("Rejected grid connection from " + remoteAddress + ": " + e.Message);
                socket.Close();
                return;
            }

            lock (_lockHandle)
            {
                // Checked under the same lock Dispose takes to copy the connections. A connection
                // finished during disposal is therefore either disposed here or included in that
                // copy.
                if (_isDisposed)
                {
                    connection.Dispose();
                    return;
                }

                // The indexer overwrites an entry with an equal address; the replaced connection's
                // later close is then ignored by connectionClosed.
                _connectionsByAddress[remoteAddress] = connection;
            }

            Logger.LogLine("Accepted grid connection from " + remoteAddress);
            EventRouter.Publish(new NetworkServerClientConnectedEvent(remoteAddress));
            // The file data handler is passed as a delegate, so whatever ReceivedFileDataHandler
            // holds at each call is used.
            connection.Start(message => messageReceived(remoteAddress, message), () => ReceivedFileDataHandler, failureMessage => connectionClosed(connection, failureMessage));
        }

        private void messageReceived(GridAddress remoteAddress, GridMessage message)
        {
            // Counts every message, including those handled specially and those that are not
            // client messages.
            Interlocked.Increment(ref _numberOfNetworkMessagesReceived);

            Action specialHandler;
            // Looked up by exact runtime type, so a subclass of a registered type does not match.
            lock (_specialMessageHandlers)
                _specialMessageHandlers.TryGetValue(message.GetType(), out specialHandler);

            // Special messages are handled here on the receiving thread, so they are acted on
            // even while the core thread is busy.
            if (specialHandler != null)
            {
                specialHandler();
                return;
            }

            // A message that is neither special nor a ClientMessage is counted but otherwise
            // ignored.
            var clientMessage = message as ClientMessage;
            if (clientMessage != null)
                EventRouter.Publish(new NetworkServerMessageReceivedEvent(remoteAddress, clientMessage));
        }

        private void connectionClosed(GridConnection connection, string failureMessage)
        {
            lock (_lockHandle)
            {
                GridConnection current;
                // Removes the entry only if it still belongs to this connection, so a replaced
                // connection closing does not unregister its successor.
                if (!_connectionsByAddress.TryGetValue(connection.RemoteAddress, out current) || current != connection)
                    return;

                _connectionsByAddress.Remove(connection.RemoteAddress);
            }

            // A null failure message is logged as dropped by the node and passed on as null in the
            // event.
            Logger.LogLine("Grid connection from " + connection.RemoteAddress + " closed: " + (failureMessage ?? "dropped by the node"));
            EventRouter.Publish(new NetworkServerClientDisconnectedEvent(connection.RemoteAddress, failureMessage));
        }

        public void SendMessage(GridMessage message, GridAddress remoteAddress)
        {
            GridConnection connection;
            lock (_lockHandle)
                _connectionsByAddress.TryGetValue(remoteAddress, out connection);

            // An address with no registered connection sends nothing and raises no error; the send
            // happens outside the lock.
            connection?.SendMessage(message);
        }

        public void DropConnection(GridAddress remoteAddress)
        {
            GridConnection connection;
            lock (_lockHandle)
                _connectionsByAddress.TryGetValue(remoteAddress, out connection);

            // Nothing is removed from the dictionary here; entries leave it only through
            // connectionClosed.
            connection?.Dispose();
        }

        public void AddSpecialMessageHandler<TMessageType>(Action handler) where TMessageType : ClientMessage
        {
            // Registering a type again replaces its handler. The handler takes no arguments, so it
            // receives neither the message nor its sender.
            lock (_specialMessageHandlers)
                _specialMessageHandlers[typeof(TMessageType)] = handler;
        }

        public void Dispose()
        {
            _isDisposed = true;

            foreach (var listener in Listeners)
                listener.Stop();

            GridConnection[] connections;
            // Connections are copied under the lock and disposed outside it, so changes to the
            // dictionary while they close do not disturb the loop.
            lock (_lockHandle)
                connections = _connectionsByAddress.Values.ToArray();

            foreach (var connection in connections)
                connection.Dispose();
        }
    }
}
