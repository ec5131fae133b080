/*
 * Per-call state for one deserialization: the serializer, the reader, and a fresh secondary
 * contract. That contract records the types declared dynamically in the stream, so their later ids
 * resolve.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization;

public class DeserializationContext
{
    public readonly BinarySerializer Serializer;
    public readonly BufferReader Reader;
    public readonly object[] DeserializationParameters;
    public readonly SerializationContract DynamicallyConstructedSecondaryContract;

    public DeserializationContext(BinarySerializer serializer, BufferReader reader)
    {
        Serializer = serializer;
        Reader = reader;
        DeserializationParameters = new object[] {this};
        DynamicallyConstructedSecondaryContract = new SerializationContract(32767);
    }
}
