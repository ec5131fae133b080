/*
 * Client side of a grid connection. It connects to an address using a serialization contract and
 * then sends client messages. It exposes a sent-message count, the last receive time and a socket
 * id. Its access key and security settings are set through separate methods, and the client is
 * disposable.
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
        
        long NumberOfNetworkMessagesSent { get; }
        DateTime LastMessageReceivedTime { get; }
        void SetAccessKey(string accessKey);
        void SetSecurity(bool useEncryption, string publicKeyHash);
        int SocketId { get; }
    }
}
