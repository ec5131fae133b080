/*
 * Event that carries a process ID to Rider for detaching its debugger, and it provides no summary
 * text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.Debugger
{
    public class RiderDetachFromProcess : RiderSharedEvent
    {
        public int ProcessId { get; }

        public RiderDetachFromProcess(int processId)
        {
            ProcessId = processId;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
