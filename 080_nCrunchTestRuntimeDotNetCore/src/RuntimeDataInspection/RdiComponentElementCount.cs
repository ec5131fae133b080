/*
 * A packed, sequential struct counting the scopes, data points and coverage markers that belong to
 * one component mapping ID.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	[RuntimeSerializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiComponentElementCount
	{
		public int ComponentMappingId;
		public int ScopeCount;
		public int DataPointCount;
		public int CoverageMarkerCount;
	}
}
