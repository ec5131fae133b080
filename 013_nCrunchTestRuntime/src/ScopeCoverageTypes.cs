/*
 * Declares the recorder contract through which executed lines, line execution times and covered
 * classes are reported by component mapping id and index. The same contract lets execution maps be
 * pulled out or replaced.
 */
using System;
using nCrunch.TestRuntime.Filesystem;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;
using nCrunch.TestRuntime.Threading;

namespace nCrunch.TestRuntime
{
    public interface IExecutionDataRecorder : IDisposable
    {
        TestExecutionMap[] PullExecutionMaps();
        void SetExecutionMaps(TestExecutionMap[] maps);
        void MarkTestLineExecutionTime(Int32 componentMappingId, Int32 lineMarkerIndex, UInt32 tickCount);
        void MarkExecutionOfLine(Int32 componentMappingId, Int32 lineMarkerIndex);
        void MarkCoverageOfClass(Int32 componentMappingId, Int32 classIndex);
    }

    public static class TestCoverageConsts
    {
        /// <summary>
        /// Reserves UInt32.MaxValue to mean a line was not executed, so that value cannot also
        /// stand for a real recorded time.
        /// </summary>
        public const UInt32 LineNotExecuted = UInt32.MaxValue;
    }
}
