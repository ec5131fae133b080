/*
 * Wraps NCrunch's BinarySerializer so an object graph can be written to and read back from a
 * BufferStream; each call builds a fresh serializer with no extra known types.
 */
using System;
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;

namespace nCrunch.Module.XUnit2;

public static class XUnitBinarySerializer
{
    public static void Serialize(BufferStream stream, object graph)
    {
        var serializer = new BinarySerializer(Array.Empty<Type>());
        var writer = new BufferWriter(stream);
        serializer.Serialize(writer, graph);
    }

    public static object Deserialize(BufferStream stream)
    {
        var serializer = new BinarySerializer(Array.Empty<Type>());
        var reader = new BufferReader(stream);
        return serializer.Deserialize(reader);
    }
}
