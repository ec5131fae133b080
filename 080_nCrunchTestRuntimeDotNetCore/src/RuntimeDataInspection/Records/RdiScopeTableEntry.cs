/*
 * Packed per-scope bookkeeping: the frame count, the file positions of the last entered and exited
 * frames, allocated byte totals, the data limit and its source, and a volatile limit-exceeded
 * state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	[DebuggerStepThrough]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiScopeTableEntry
	{
		public uint FrameCount;
		public RdiFilePointer LastEnteredFrame;
		public RdiFilePointer LastExitedFrame;
		public uint TotalBytesAllocated;
		public uint DataBytesAllocated;
		public uint IndexBytesAllocated;
		public uint DataLimit;
		public bool EnableRdi;
		public RdiSettingSpecifier DataLimitSpecifiedBy;
		public volatile RdiDataLimitExceededType DataLimitExceededType;
	}
}
