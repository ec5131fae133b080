/*
 * A packed entry pairing an outer scope's transient ID with a string length limit and where that
 * limit was specified.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records
{
	[DebuggerStepThrough]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiDataPointTableEntry
	{
		public uint OuterScopeTransientId;
		public uint StringLengthLimit;
		public RdiSettingSpecifier StringLengthLimitSpecifiedBy;
	}
}
