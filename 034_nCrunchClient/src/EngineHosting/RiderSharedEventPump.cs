#if NCRUNCH1491_OR_GREATER
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.EngineHosting
{
    public class RiderSharedEventPump : IEventPreserializer
    {
        private SharedEventPump eventPump;
        private BinarySerializer serializer;

        public RiderSharedEventPump(string ipcName, bool isEnginePump)
        {
            eventPump = new SharedEventPump(ipcName, isEnginePump);
            serializer = new BinarySerializer(EngineSerializationContract.Contract);
        }

        public SharedEvent PreserializeEventForPrimaryLane(SharedEvent e)
        {
            var serializedData = serializer.GetSerializedData(e, false);
            return serializer.Deserialize<SharedEvent>(serializedData, false);
        }

        public void Dispose() => eventPump.Dispose();
    }
}
#endif
