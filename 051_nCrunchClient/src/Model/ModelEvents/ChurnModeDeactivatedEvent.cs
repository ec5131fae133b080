/*
 * Signals that churn mode was switched off, and whether the user did it. EngineStateNotifier then
 * only marks churn as winding down.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ChurnModeDeactivatedEvent : SharedEvent
    {
        public ChurnModeDeactivatedEvent(bool deactivatedByUser)
        {
            DeactivatedByUser = deactivatedByUser;
        }

        public bool DeactivatedByUser { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
