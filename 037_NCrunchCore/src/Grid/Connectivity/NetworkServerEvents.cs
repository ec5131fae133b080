using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>
    /// Raised by a network server about one of its client connections; keyed by the client's
    /// address (its IP and port as the server sees them).
    /// </summary>
    public abstract class NetworkServerEvent : RoutedEvent
    {
        protected NetworkServerEvent(GridAddress remoteAddress)
        {
            RemoteAddress = remoteAddress;
        }

        public GridAddress RemoteAddress { get; private set; }

        public override object Key
        {
            get { return RemoteAddress; }
        }

        protected override string GetEventSummary()
        {
            return RemoteAddress.ToString();
        }
    }

    /// <summary>
    /// A client has connected and passed authentication.
    /// </summary>
    public class NetworkServerClientConnectedEvent : NetworkServerEvent
    {
        public NetworkServerClientConnectedEvent(GridAddress remoteAddress) : base(remoteAddress)
        {
        }
    }

    public class NetworkServerClientDisconnectedEvent : NetworkServerEvent
    {
        public NetworkServerClientDisconnectedEvent(GridAddress remoteAddress, string failureMessage) : base(remoteAddress)
        {
            FailureMessage = failureMessage;
        }

        /// <summary>
        /// Why the connection ended; null when the server dropped it.
        /// </summary>
        public string FailureMessage { get; private set; }
    }

    public class NetworkServerMessageReceivedEvent : NetworkServerEvent
    {
        public NetworkServerMessageReceivedEvent(GridAddress remoteAddress, ClientMessage message) : base(remoteAddress)
        {
            Message = message;
        }

        public ClientMessage Message { get; private set; }
    }
}
