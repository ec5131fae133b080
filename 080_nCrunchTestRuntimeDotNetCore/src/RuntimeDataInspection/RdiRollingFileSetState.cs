/*
 * Packed state for a rolling file set: the current write position and the maximum size of its base
 * file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiRollingFileSetState
	{
		public RdiFilePointer WritePosition;
		public uint BaseFileMaxSize;
	}
}
