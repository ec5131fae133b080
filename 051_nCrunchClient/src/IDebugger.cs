/*
 * Sets a temporary breakpoint at a line of a document file.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client
{
    public interface IDebugger
    {
        void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber);
    }
}
