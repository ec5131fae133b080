/*
 * Empty shared event that tells the engine side to stop core utilisation monitoring; its summary
 * is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineCoreUtilisationMonitoringStoppedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
