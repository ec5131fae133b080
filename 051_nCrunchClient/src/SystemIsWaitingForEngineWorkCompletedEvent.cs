/*
 * Shared event that asks to be told when engine work completes. Its flag chooses between accepting
 * an already-completed state immediately and forcing a fresh full check.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client
{
    public class SystemIsWaitingForEngineWorkCompletedEvent : SharedEvent
    {
        public SystemIsWaitingForEngineWorkCompletedEvent(bool returnImmediatelyIfAlreadyIdle)
        {
            ReturnImmediatelyIfAlreadyIdle = returnImmediatelyIfAlreadyIdle;
        }

        public bool ReturnImmediatelyIfAlreadyIdle { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
