/*
 * Contract for messages that give out their payload one byte chunk at a time.
 */
namespace nCrunch.Core.Grid.Messages
{
    public interface IChunkableMessage
    {
        byte[] GetNextSendableDataChunk();
    }
}
