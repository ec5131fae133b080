/*
 * Per-call state for one serialization: the serializer, the writer, a fresh secondary contract
 * that collects types declared dynamically during this call, and the flag that refuses such
 * declarations for known types outside the contract.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization;

public class SerializationContext
{
    public readonly bool ForceContractedTypesOnly;
    public readonly BinarySerializer Serializer;
    public readonly BufferWriter Writer;
    public readonly object[] SerializationParameters;
    public readonly SerializationContract DynamicallyConstructedSecondaryContract;

    public SerializationContext(BinarySerializer serializer, BufferWriter writer, bool forceContractedTypesOnly = false)
    {
        ForceContractedTypesOnly = forceContractedTypesOnly;
        Serializer = serializer;
        Writer = writer;
        SerializationParameters = new object[] { this };
        DynamicallyConstructedSecondaryContract = new SerializationContract(32767);
    }
}
