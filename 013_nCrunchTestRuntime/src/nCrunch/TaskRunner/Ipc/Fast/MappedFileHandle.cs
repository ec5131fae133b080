/*
 * Holds a native handle in a SafeHandle that closes it through Win32.CloseHandle on release; zero
 * and minus one count as invalid and are never closed.
 */
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using nCrunch.TestRuntime;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    [SecurityCritical(SecurityCriticalScope.Everything)]
    internal class MappedFileHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public MappedFileHandle() : base(true) { }

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public MappedFileHandle(System.IntPtr handle, bool ownsHandle) : base(ownsHandle) { SetHandle(handle); }
        
        protected override bool ReleaseHandle()
        {
            return Win32.CloseHandle(handle);
        }
    }
}
