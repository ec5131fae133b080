/*
 * Event asking the Rider side to detach the debugger from the given process id; it supplies no
 * summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.Debugger;

public class RiderDetachFromProcess : RiderSharedEvent
{
    public RiderDetachFromProcess(int processId)
    {
        ProcessId = processId;
    }
        
    protected override string GetEventSummary()
    {
        return null;
    }
        
    public int ProcessId { get; }
}
