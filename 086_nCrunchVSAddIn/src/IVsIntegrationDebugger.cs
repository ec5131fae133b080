/*
 * Debugger contract: set a temporary breakpoint at a file line, and attach to or detach from
 * processes by id.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn
{
    public interface IVsIntegrationDebugger
    {
        void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber);
        void AttachToProcess(int processId, Guid? debugEngine);
        void DetachFromProcess(int processId);
    }
}
