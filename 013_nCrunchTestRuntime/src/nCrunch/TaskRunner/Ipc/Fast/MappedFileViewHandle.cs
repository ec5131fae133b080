/*
 * Holds a mapped file view and releases it by unmapping it rather than closing it.
 */
using System.Security;
using nCrunch.TestRuntime;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    [SecurityCritical(SecurityCriticalScope.Everything)]
    internal class MappedFileViewHandle : MappedFileHandle
    {
        protected override bool ReleaseHandle()
        {
            if (Win32.UnmapViewOfFile(handle))
            {
                // After a successful unmap, the handle is set to zero; on failure, false is
                // returned.
                handle = System.IntPtr.Zero;
                return true;
            }

            return false;
        }
    }
}
