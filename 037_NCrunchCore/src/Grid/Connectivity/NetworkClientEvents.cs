using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>
    /// Raised by a network client about its connection to a grid node; keyed by the node's
    /// address, with the socket it concerns, so events of an earlier socket can be told apart.
    /// </summary>
    public abstract class NetworkClientEvent : RoutedEvent
    {
        protected NetworkClientEvent(GridAddress remoteAddress, int socketId)
        {
            RemoteAddress = remoteAddress;
            SocketId = socketId;
        }

        public GridAddress RemoteAddress { get; private set; }

        public int SocketId { get; private set; }

        public override object Key
        {
            get { return RemoteAddress; }
        }

        protected override string GetEventSummary()
        {
            return RemoteAddress + "#" + SocketId;
        }
    }

    public class NetworkClientConnectedEvent : NetworkClientEvent
    {
        public NetworkClientConnectedEvent(GridAddress remoteAddress, int socketId) : base(remoteAddress, socketId)
        {
        }
    }

    public class NetworkClientDisconnectedEvent : NetworkClientEvent
    {
        public NetworkClientDisconnectedEvent(GridAddress remoteAddress, int socketId, string failureMessage) : base(remoteAddress, socketId)
        {
            FailureMessage = failureMessage;
        }

        /// <summary>
        /// Why the connection ended; null when it was closed normally.
        /// </summary>
        public string FailureMessage { get; private set; }
    }

    public class NetworkClientMessageReceivedEvent : NetworkClientEvent
    {
        public NetworkClientMessageReceivedEvent(GridAddress remoteAddress, int socketId, NodeMessage message) : base(remoteAddress, socketId)
        {
            Message = message;
        }

        public NodeMessage Message { get; private set; }
    }

    /// <summary>
    /// The grid node reported an error on its side of the connection.
    /// </summary>
    public class RemoteServerErrorEvent : RoutedEvent
    {
        public RemoteServerErrorEvent(GridAddress remoteAddress, string error, string description, bool showErrorIcon)
        {
            RemoteAddress = remoteAddress;
            Error = error;
            Description = description;
            ShowErrorIcon = showErrorIcon;
        }

        public GridAddress RemoteAddress { get; private set; }
        public string Error { get; private set; }
        public string Description { get; private set; }
        public bool ShowErrorIcon { get; private set; }

        public override object Key
        {
            get { return RemoteAddress; }
        }

        protected override string GetEventSummary()
        {
            return RemoteAddress + ": " + Error;
        }
    }
}
