/*
 * Wraps a native handle so that, when it is owned, release passes it to Win32.CloseHandle; zero or
 * minus one count as invalid and are not released.
 */
using System;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    [SecurityCritical(SecurityCriticalScope.Everything)]
    public class MappedFileHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public MappedFileHandle(IntPtr handle, bool ownsHandle)
            : base(ownsHandle)
        {
            // With ownsHandle false, the runtime does not call ReleaseHandle for this handle.
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return Win32.CloseHandle(handle);
        }
    }
}
