using System;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    // The half of the partial IpcReader that checks the handles Win32 returns.
    public partial class IpcReader
    {
        private bool isInvalid(IntPtr handle)
        {
            return handle == IntPtr.Zero || handle == new IntPtr(-1);
        }
    }
}
