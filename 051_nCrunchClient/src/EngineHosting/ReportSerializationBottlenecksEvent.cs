/*
 * Shared event with no fields and no summary, so receivers act only on its type.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class ReportSerializationBottlenecksEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
