/*
 * Declares a disposable grid client contract that connects to an address with a serialization
 * contract, sends client messages, and sets an access key and encryption options. It also reports
 * the message count, the last receive time and the socket id.
 */
using System;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface INetworkClient : IDisposable
    {
        void Connect(GridAddress address, SerializationContract serializationContract);
        void SendMessage(ClientMessage message);
        Int64 NumberOfNetworkMessagesSent { get; }

        DateTime LastMessageReceivedTime { get; }
        void SetAccessKey(String accessKey);
        void SetSecurity(Boolean useEncryption, String publicKeyHash);
        Int32 SocketId { get; }
    }
}
