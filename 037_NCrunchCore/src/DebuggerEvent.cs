/*
 * Base for debugger events shared with Rider, each tied to one process id. The process id alone is
 * used as the event's summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core;

public abstract class DebuggerEvent : RiderSharedEvent
{
    public DebuggerEvent(int processId)
    {
        ProcessId = processId;
    }

    public int ProcessId { get; private set; }

    protected override string GetEventSummary()
    {
        return ProcessId.ToString();
    }
}
