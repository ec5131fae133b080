/*
 * Declares a disposable grid client that connects to an address under a serialization contract,
 * sends client messages, and reports its sent-message count, last receive time and socket id.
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

        void SetPassword(string password);
        int SocketId { get; }
    }
}
