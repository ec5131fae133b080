/*
 * Event that carries a process ID to Rider for attaching its debugger, and it provides no summary
 * text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.Debugger
{
    public class RiderAttachToProcess : RiderSharedEvent
    {
        public int ProcessId { get; }

        public RiderAttachToProcess(int processId)
        {
            ProcessId = processId;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
