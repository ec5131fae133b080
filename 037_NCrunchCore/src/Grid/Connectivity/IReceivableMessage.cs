/*
 * Accepts inbound buffer data through ReadData, reports through MessageIsAvailable when a message
 * can be produced, and builds it with GetMessage using the serializer passed in.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Core.Grid.Connectivity
{
    public interface IReceivableMessage
    {
        void ReadData(BufferStream inboundData);
        bool MessageIsAvailable { get; }
        GridMessage GetMessage(BinarySerializer serializer);
    }
}
