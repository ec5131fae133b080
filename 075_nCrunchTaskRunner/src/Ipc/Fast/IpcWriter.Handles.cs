using System;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    // The half of the partial IpcWriter that checks the handles Win32 returns.
    public partial class IpcWriter
    {
        private bool isInvalid(IntPtr handle)
        {
            return handle == IntPtr.Zero || handle == new IntPtr(-1);
        }
    }
}
