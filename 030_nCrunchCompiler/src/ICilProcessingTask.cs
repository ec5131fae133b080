using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Compiler
{
    /// <summary>
    /// One piece of work done on a built assembly after compilation (instrumentation, hashing, test
    /// discovery...), storing its results in the build output.
    /// </summary>
    public interface ICilProcessingTask
    {
        PerfTracker PerfTracker { get; set; }

        void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output);
    }
}
