/*
 * Rider shared event recording whether the user forced it; the flag defaults to false.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class SystemDisabledEvent : RiderSharedEvent
    {
        public SystemDisabledEvent(bool forcedByUser = false)
        {
            ForcedByUser = forcedByUser;
        }

        public bool ForcedByUser { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
