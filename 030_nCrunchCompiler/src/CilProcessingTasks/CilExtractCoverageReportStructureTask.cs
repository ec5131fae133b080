/*
 * A processing task that logs a line, asks the built assembly for its coverage report structure
 * and stores the result on the build output.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class CilExtractCoverageReportStructureTask : ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }
        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            Logger.LogLine("Extracting assembly structure for the coverage report");
            output.CoverageReportStructure = builtAssembly.ExtractCoverageReportStructure();
        }
    }
}
