/*
 * Requests a debugger attach to a process, optionally naming the debug engine by Guid. The engine
 * is null when none is given.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core;

public class DebuggerAttachRequestedEvent : DebuggerEvent
{
    public DebuggerAttachRequestedEvent(int processId, Guid? debugEngine = null) : base(processId)
    {
        DebugEngine = debugEngine;
    }

    public Guid? DebugEngine { get; }
}
