/*
 * Server side of a grid connection. It listens on a port with an access key, a serialization
 * contract and optional compression, then sends messages to remote addresses or drops them. It
 * counts received messages and exposes its TCP listeners. Received file data is handed to a
 * settable handler.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface INetworkServer
    {
        /// <summary>
        /// bindingAttempts is an int; serverIdentity is an optional certificate that defaults to
        /// null.
        /// </summary>
        void Start(ushort listeningPort, string accessKey, SerializationContract serializationContract, bool useCompression, int bindingAttempts, X509Certificate2 serverIdentity = null);
        void SendMessage(GridMessage message, GridAddress remoteAddress);
        void DropConnection(GridAddress remoteAddress);
        /// <summary>
        /// Registers a parameterless Action keyed by a ClientMessage subtype.
        /// </summary>
        void AddSpecialMessageHandler<TMessageType>(Action handler) where TMessageType : ClientMessage;
        IReceivedFileDataHandler ReceivedFileDataHandler { get; set; }
        long NumberOfNetworkMessagesReceived { get; }
        void Dispose();
        IList<TcpListener> Listeners { get; }
    }
}
