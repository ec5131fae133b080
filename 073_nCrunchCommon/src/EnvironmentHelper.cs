using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.Common
{
	public static class EnvironmentHelper
	{
		public static bool IsRider;
		public static int LogicalProcessorCount;

		static EnvironmentHelper()
		{
			// Matched case-sensitively against the current process name.
			IsRider = Process.GetCurrentProcess().ProcessName.Contains("Rider");
			// Runs once per process in the static constructor; a failing native call surfaces as a
			// type initialization error on first use.
			computeActualProcessorCount();
		}

		private static void computeActualProcessorCount()
		{
			// Summed across every active processor group, because counts from a single group miss
			// processors beyond it on machines with more than one group.
			// Mono on Unix has no kernel32, and its own count covers every processor.
			if (System.Type.GetType("Mono.Runtime") != null)
			{
				LogicalProcessorCount = System.Environment.ProcessorCount;
				return;
			}

			uint actualProcessorCount = 0;
			var processorGroupCount = Win32.GetActiveProcessorGroupCount();

			for (ushort current = 0; current < processorGroupCount; current++)
				actualProcessorCount += Win32.GetActiveProcessorCount(current);

			LogicalProcessorCount = (int)actualProcessorCount;
		}

		private static class Win32
		{
			[DllImport("kernel32.dll", EntryPoint = "GetActiveProcessorGroupCount")]
			public static extern ushort GetActiveProcessorGroupCount();

			[DllImport("kernel32.dll", EntryPoint = "GetActiveProcessorCount")]
			public static extern uint GetActiveProcessorCount(ushort groupNumber);
		}
	}
}
