/*
 * Shared event that reports a finished engine action, carrying the request's Id so the waiting
 * requester can find its wait handle.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineActionCompletedEvent : SharedEvent
    {
        public EngineActionCompletedEvent(int id)
        {
            Id = id;
        }

        public int Id
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            // The event summary is just the numeric request id.
            return Id.ToString();
        }
    }
}
