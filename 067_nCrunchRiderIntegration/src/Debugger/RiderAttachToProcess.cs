/*
 * Event asking the Rider side to attach the debugger to the given process id; it supplies no
 * summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.Debugger;

public class RiderAttachToProcess : RiderSharedEvent
{
    public RiderAttachToProcess(int processId)
    {
        ProcessId = processId;
    }
        
    protected override string GetEventSummary()
    {
        return null;
    }

    public int ProcessId { get; }
}
