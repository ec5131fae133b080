/*
 * Declares a grid server contract and a handler contract for received file data. The server starts
 * with a listening port, access key, serialization contract, compression flag and number of
 * binding attempts, and it sends messages to, or drops, remote addresses.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface INetworkServer
    {
        IReceivedFileDataHandler ReceivedFileDataHandler { get; set; }
        /// <summary>
        /// serverIdentity is optional and defaults to null.
        /// </summary>
        void Start(UInt16 listeningPort, String accessKey, SerializationContract serializationContract, Boolean useCompression, Int32 bindingAttempts, X509Certificate2 serverIdentity = null);
        void SendMessage(GridMessage message, GridAddress remoteAddress);
        void DropConnection(GridAddress remoteAddress);

        Int64 NumberOfNetworkMessagesReceived { get; }
        void AddSpecialMessageHandler<TMessageType>(Action handler) where TMessageType : ClientMessage;
        void Dispose();

        IList<TcpListener> Listeners { get; }
    }

    /// <summary>
    /// Each callback receives the file message and the sender's address.
    /// </summary>
    public interface IReceivedFileDataHandler
    {
        FilePath GetFileDownloadLocation(IClientFileDataMessage message, GridAddress remoteAddress);
        void FileDownloadCompleted(IClientFileDataMessage message, Byte[] dataInMemory, GridAddress remoteAddress);
        void FileDownloadFailed(IClientFileDataMessage message, GridAddress remoteAddress);
    }
}
