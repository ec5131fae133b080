/*
 * A data-free event that ends churn mode; EngineStateNotifier clears both of its churn flags when
 * it arrives.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ChurnModeCompletedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
