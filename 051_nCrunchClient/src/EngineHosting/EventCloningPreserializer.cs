using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Ipc;

namespace nCrunch.Client.EngineHosting
{
    /// <summary>
    /// Clones an event by a serialization round trip, so the receiver gets an independent copy
    /// built under the same contract as the pumps.
    /// </summary>
    public class EventCloningPreserializer : IEventPreserializer
    {
        private BinarySerializer _serializer;

        public EventCloningPreserializer()
        {
            _serializer = new BinarySerializer(EngineSerializationContract.Contract);
        }

        public SharedEvent PreserializeEventForPrimaryLane(SharedEvent e)
        {
            var bytes = _serializer.GetSerializedData(e);
            return (SharedEvent) _serializer.Deserialize(bytes);
        }

        public void Dispose()
        {
            // Since we are not serializing data over any sort of IPC, we have
            // no resources to release.
        }
    }
}
