/*
 * Declares a grid server that listens on a port with a password, serialization contract,
 * compression flag and number of binding attempts, and sends messages to or drops remote
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface INetworkServer
    {
        void Start(ushort listeningPort, string password, SerializationContract serializationContract, bool useCompression, Int32 bindingAttempts);
        void SendMessage(GridMessage message, GridAddress remoteAddress);
        void DropConnection(GridAddress remoteAddress);

        /// <summary>
        /// Settable, so the handler for incoming file data can be swapped after construction.
        /// </summary>
        IReceivedFileDataHandler ReceivedFileDataHandler { get; set; }
        long NumberOfNetworkMessagesReceived { get; }

        /// <summary>
        /// The handler takes no arguments; only the message type parameter selects it.
        /// </summary>
        void AddSpecialMessageHandler<TMessageType>(Action handler) where TMessageType : ClientMessage;
        void Dispose();

        IList<TcpListener> Listeners { get; }
    }
}
