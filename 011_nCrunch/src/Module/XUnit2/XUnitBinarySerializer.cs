/*
 * Writes an object graph to a BufferStream, or reads one back, with the common BinarySerializer
 * and a fresh writer or reader on each call.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;

namespace nCrunch.Module.XUnit2
{
    public static class XUnitBinarySerializer
    {
        public static void Serialize(BufferStream stream, object graph)
        {
            var serializer = new BinarySerializer();
            var writer = new BufferWriter(stream);

            serializer.Serialize(writer, graph);
        }

        public static object Deserialize(BufferStream stream)
        {
            var serializer = new BinarySerializer();
            var reader = new BufferReader(stream);

            return serializer.Deserialize(reader);
        }
    }
}
