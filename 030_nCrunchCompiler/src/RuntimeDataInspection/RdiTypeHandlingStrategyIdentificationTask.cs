/*
 * Processing task that asks the built assembly to identify RDI type handling strategies, timing
 * the work through PerfTracker and keeping the resulting index in a property. PerfTracker must be
 * set before ProcessTask is called, and the index stays null until it runs.
 */
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.CilProcessingTasks;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.RuntimeDataInspection
{
    public class RdiTypeHandlingStrategyIdentificationTask : ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }

        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            PerfTracker.TrackActivity("Analyse types to identify RDI handling strategies", ()=>
            {
                RdiTypeHandlingStrategyIndex = builtAssembly.IdentifyRdiTypeHandlingStrategies();
            });
        }

        public RdiTypeHandlingStrategyIndex RdiTypeHandlingStrategyIndex { get; private set; } 
    }
}
