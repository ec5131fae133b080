/*
 * Discovers tests statically, passing in only the frameworks that require static analysis plus the
 * component's unique name. It stores the discovered tests on the output and adds each warning with
 * hint text to the output. Finally it logs how many tests were found.
 */
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using Logger = nCrunch.Common.Logging.Logger;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class CilTestDiscoveryTask : ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }

        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            Logger.LogLine("Scanning for tests using frameworks configured with static analysis");
            var staticAnalysisResult = builtAssembly.DiscoverTests(instrumentationParameters.TestFrameworkSelection.FrameworksRequiringStaticAnalysis, instrumentationParameters.ComponentUniqueName);
            output.DiscoveredTests = staticAnalysisResult.DiscoveredTests;
            staticAnalysisResult.WarningsWithHintText.Do(output.AddWarningWithHintText);
            Logger.LogLine(output.DiscoveredTests.Count + " tests were discovered with static analysis");
        }
    }
}
