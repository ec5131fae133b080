/*
 * A data-free event that EngineStateNotifier publishes after most state messages to clear earlier
 * static notices.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.Notifier
{
    public class StaticEngineEventsClearedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
