/*
 * Computes the built assembly's surface hash and stores it on the build output. The work is timed
 * as one activity in the task's PerfTracker, which must be set before ProcessTask runs.
 */
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class CilSurfaceHashingTask: ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }
        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            PerfTracker.TrackActivity("Generate assembly surface hash", () =>
            {
                output.AssemblySurfaceHash = builtAssembly.GenerateSurfaceHash();
            });
        }
    }
}
