/*
 * Reports that the debugger has finished attaching to a process, keyed by that process id.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core;

public class DebuggerAttachCompletedEvent : DebuggerEvent
{
    public DebuggerAttachCompletedEvent(int processId) : base(processId)
    {
    }

    public override object Key => ProcessId;
}
