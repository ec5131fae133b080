/*
 * An event that carries no data and has a null summary. EngineHost and EngineResetCoordinator both
 * react to it.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineDisabledEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
