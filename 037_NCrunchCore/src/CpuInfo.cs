using System.Runtime.InteropServices;

public class CpuInfo
{
    [DllImport("kernel32.dll")]
    private static extern uint GetActiveProcessorCount(ushort groupNumber);

    /// <summary>
    /// 0xFFFF asks Windows for the count across every processor group, so machines with more than
    /// 64 logical cores are counted in full.
    /// </summary>
    private const ushort ALL_PROCESSOR_GROUPS = 0xFFFF;

    public static int GetLogicalCoreCount()
    {
        return (int)GetActiveProcessorCount(ALL_PROCESSOR_GROUPS);
    }
}
