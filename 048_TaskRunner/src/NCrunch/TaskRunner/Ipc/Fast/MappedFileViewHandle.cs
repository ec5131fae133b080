/*
 * Releases a mapped view by passing its address to Win32.UnmapViewOfFile rather than closing it.
 * It is built only through the private constructor, which starts it owning a zero, invalid handle.
 */
using System;
using System.Security;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    [SecurityCritical(SecurityCriticalScope.Everything)]
    public class MappedFileViewHandle : MappedFileHandle
    {
        private MappedFileViewHandle()
            : base(IntPtr.Zero, true)
        {
        }

        protected override bool ReleaseHandle()
        {
            if (Win32.UnmapViewOfFile(handle))
            {
                // Zeroing on success leaves the wrapper reading as invalid after the view is
                // unmapped.
                handle = IntPtr.Zero;
                return true;
            }

            return false;
        }
    }
}
