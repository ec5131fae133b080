/*
 * Declares debugger calls to attach to or detach from a process, and to set a temporary
 * breakpoint.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core
{
    public interface IDebugger
    {
        void AttachToProcess(int processId);
        void DetachFromProcess(int processId);
        void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber);
    }
}
