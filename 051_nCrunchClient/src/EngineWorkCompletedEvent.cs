/*
 * Defines a shared event that carries no data and whose summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client
{
    public class EngineWorkCompletedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
