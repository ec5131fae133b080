/*
 * Implements the debugger interface by publishing Rider events through EventRouter instead of
 * driving a debugger itself. Each method maps to one event type that carries the same file path,
 * line number or process ID, with no return value or confirmation.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration.Debugger
{
    public class RiderDebugIntegration : IVsIntegrationDebugger
    {
        public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
        {
            EventRouter.Publish(new RiderSetBreakpoint(documentFilePath, lineNumber));
        }

        public void AttachToProcess(int processId, Guid? debugEngine)
        {
            EventRouter.Publish(new RiderAttachToProcess(processId));
        }

        public void DetachFromProcess(int processId)
        {
            EventRouter.Publish(new RiderDetachFromProcess(processId));
        }
    }
}
