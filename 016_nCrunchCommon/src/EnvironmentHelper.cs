/*
 * A static constructor computes two process-wide values once: whether the process name contains
 * "Rider", and the logical processor count, which starts as Environment.ProcessorCount.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Common
{
    public static class EnvironmentHelper
    {
        public static bool IsRider;
        public static int LogicalProcessorCount;

        static EnvironmentHelper()
        {
            IsRider = System.Diagnostics.Process.GetCurrentProcess().ProcessName.Contains("Rider");
            LogicalProcessorCount = Environment.ProcessorCount;

            // Windows versions before 6.1 keep the runtime count, since the processor-group
            // functions first appeared in Windows 7.
            if (Environment.OSVersion.Version.Major < 6)
                return;

            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0)
                return;

            computeActualProcessorCount();
        }

        private static void computeActualProcessorCount()
        {
            uint count = 0;

            var groupCount = Win32.GetActiveProcessorGroupCount();
            // Sums active processors over every processor group, so two groups of 64 and 32 give
            // 96.
            for (ushort i = 0; i < groupCount; i++)
                count += Win32.GetActiveProcessorCount(i);

            LogicalProcessorCount = (int)count;
        }

        private static class Win32
        {
            [DllImport("kernel32.dll")]
            public static extern ushort GetActiveProcessorGroupCount();

            [DllImport("kernel32.dll")]
            public static extern uint GetActiveProcessorCount(ushort groupNumber);
        }
    }
}
