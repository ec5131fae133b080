/*
 * Applies a processor affinity mask to another process through the Win32 call, picking the 32- or
 * 64-bit overload by the size of this process's pointers. For a 32-bit caller or an x86 target,
 * the mask is first cut to its low 32 bits.
 */
namespace nCrunch.Core.ProcessManagement
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    public static class CoreAffinityHelper
    {
        [DllImport("kernel32.dll")]
        static extern bool SetProcessAffinityMask(IntPtr hProcess, ulong dwProcessAffinityMask);

        [DllImport("kernel32.dll")]
        static extern bool SetProcessAffinityMask(IntPtr hProcess, uint dwProcessAffinityMask);

        public static void SetProcessCoreAffinity(Process process, ulong processorAffinity, bool targetProcessIsX86)
        {
            // && binds tighter than ||, so the mask is cut whenever the target is x86, or when
            // this process is 32-bit and the mask needs more than 32 bits; 0x1_0000_0003 becomes
            // 0x3.
            if (processorAffinity > uint.MaxValue && Is32Bit() || targetProcessIsX86)
                processorAffinity = 0xFFFFFFFF & processorAffinity;

            // A zero mask, including one whose set bits were all above bit 31 before the cut,
            // leaves the affinity unchanged.
            if (processorAffinity != 0)
            {
                if (Is32Bit())
                    SetProcessAffinityMask(process.Handle, (uint)processorAffinity);
                else
                    SetProcessAffinityMask(process.Handle, processorAffinity);
            }
        }

        /// <summary>
        /// A 4-byte IntPtr means the current process runs as 32-bit.
        /// </summary>
        static bool Is32Bit()
        {
            return IntPtr.Size == 4;
        }
    }
}
