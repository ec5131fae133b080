/*
 * Adapts the debugger interface to Rider without acting directly: each request to set a temporary
 * breakpoint, attach or detach is published as a shared event through EventRouter.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration.Debugger;

public class RiderDebugIntegration : IVsIntegrationDebugger
{
    public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
    {
        EventRouter.Publish(new RiderSetBreakpoint(documentFilePath, lineNumber));
    }

    /// <summary>
    /// Only the process id is passed on; debugEngine is not used.
    /// </summary>
    public void AttachToProcess(int processId, Guid? debugEngine)
    {
        EventRouter.Publish(new RiderAttachToProcess(processId));
    }

    public void DetachFromProcess(int processId)
    {
        EventRouter.Publish(new RiderDetachFromProcess(processId));
    }
}
