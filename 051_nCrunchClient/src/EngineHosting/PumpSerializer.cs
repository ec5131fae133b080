/*
 * Pairs a main BinarySerializer with a preserializer for SharedEvents. Events are written to a
 * BufferWriter with the main one or turned into preserialized bytes, and the caller chooses which
 * one decodes incoming bytes.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;
using nCrunch.Core.Events;

namespace nCrunch.Client.EngineHosting
{
    public class PumpSerializer
    {
        /// <summary>
        /// Static, so one pair of timing reports is shared by every instance.
        /// </summary>
        public static readonly SerializationTimeReport SerializationTimeReport = new SerializationTimeReport("SERIALIZATION");
        public static readonly SerializationTimeReport DeserializationTimeReport = new SerializationTimeReport("DESERIALIZATION");

        private BinarySerializer _serializer;
        private BinarySerializer _preserializer;

        public PumpSerializer(BinarySerializer serializer, BinarySerializer preserializer)
        {
            _preserializer = preserializer;
            _serializer = serializer;
        }

        public SharedEvent Deserialize(byte[] data, bool usePreserializer)
        {
            // Whatever the data decodes to is cast to SharedEvent, so any other type throws.
            return (SharedEvent)(usePreserializer ? _preserializer : _serializer).Deserialize(data);
        }

        public byte[] GetPreserializedData(SharedEvent e)
        {
            return _preserializer.GetSerializedData(e);
        }

        public void Serialize(SharedEvent e, BufferWriter writer)
        {
            _serializer.Serialize(writer, e);
        }
    }
}
