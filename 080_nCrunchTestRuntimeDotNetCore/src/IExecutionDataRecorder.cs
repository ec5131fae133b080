/*
 * Defines a uint.MaxValue constant named for unexecuted lines, and a disposable recorder that
 * marks executed lines, line timings and covered classes, and exchanges execution maps as arrays.
 */
using System;

namespace nCrunch.TestRuntime.DotNetCore
{
	public static class TestCoverageConsts
	{
		public const uint LineNotExecuted = uint.MaxValue;
	}
	
	public interface IExecutionDataRecorder : IDisposable
	{
		TestExecutionMap[] PullExecutionMaps();
		void SetExecutionMaps(TestExecutionMap[] maps);

		void MarkTestLineExecutionTime(int componentMappingId, int lineMarkerIndex, uint tickCount);
		void MarkExecutionOfLine(int componentMappingId, int lineMarkerIndex);
		void MarkCoverageOfClass(int componentMappingId, int classIndex);
	}
}
