/*
 * Returns the number of active logical processors across all processor groups by calling the
 * Windows kernel32 API.
 */
using System.Management;
using System.Runtime.InteropServices;

public class CpuInfo
{
	private const ushort ALL_PROCESSOR_GROUPS = 65535;

	[DllImport("kernel32.dll")]
	private static extern uint GetActiveProcessorCount(ushort groupNumber);

	public static int GetLogicalCoreCount()
	{
		return (int)GetActiveProcessorCount(65535);
	}
}
