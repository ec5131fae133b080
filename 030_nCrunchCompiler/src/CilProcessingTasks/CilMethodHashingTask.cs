/*
 * Stores the built assembly's class and method data on the output, passing in the frameworks, code
 * file ids by path and the hashing flag. That same flag also chooses the activity name the work is
 * timed under: member hashing, or location data only.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using Logger = nCrunch.Common.Logging.Logger;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class CilMethodHashingTask : ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }
        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            PerfTracker.TrackActivity(instrumentationParameters.HashAssemblyMembers ? "Hash assembly contents for IL-level impact detection" : "Extract class member location data", () =>
            {
                output.ClassMethodData = builtAssembly.ExtractClassMethodData(instrumentationParameters.TestFrameworkSelection.AllApplicableFrameworks, instrumentationParameters.CodeFileIdsByFilePath, instrumentationParameters.HashAssemblyMembers);
            });
        }
    }
}
