/*
 * Preserializes shared events for the primary lane; Dispose is declared here rather than inherited
 * from IDisposable.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public interface IEventPreserializer
    {
        SharedEvent PreserializeEventForPrimaryLane(SharedEvent e);
        void Dispose();
    }
}
