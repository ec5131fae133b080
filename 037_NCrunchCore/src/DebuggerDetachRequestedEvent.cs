/*
 * Requests that the debugger detach from a process, carrying only the process id.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core;

public class DebuggerDetachRequestedEvent : DebuggerEvent
{
    public DebuggerDetachRequestedEvent(int processId)
        : base(processId)
    {
    }
}
