/*
 * Empty shared event that tells the engine side to start core utilisation monitoring; its summary
 * is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineCoreUtilisationMonitoringStartedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
