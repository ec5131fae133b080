/*
 * Instruments the built assembly with filters taken from the applicable test frameworks and stores
 * the instrumentation output. It then records a warning when the assembly reports an
 * allow-partially-trusted-callers clash. When a key file is configured, it re-signs the assembly
 * file at the compiled path and times that step with the task's own PerfTracker.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.CilProcessingTasks
{
    public class CilInstrumentationTask : ICilProcessingTask
    {
        public PerfTracker PerfTracker { get; set; }
        public void ProcessTask(IBuiltAssembly builtAssembly, ComponentInstrumentationParameters instrumentationParameters, BuildOutput output)
        {
            // Frameworks without a filter type are skipped. Each filter type is created through
            // Activator.CreateInstance, so it needs a public parameterless constructor. When no
            // framework names a filter, the array is empty.
            var instrumentationFilters = instrumentationParameters.TestFrameworkSelection
                .AllApplicableFrameworks
                .Where(f => f.InstrumentationFilter != null)
                .Select(f => (IInstrumentationFilter)Activator.CreateInstance(f.InstrumentationFilter.ResolvedType))
                .ToArray();

            Logger.LogLine("Instrumenting output assembly: " + output.CompiledAssemblyFilePath);
            output.InstrumentationOutput = builtAssembly.Instrument(instrumentationFilters, output.PerfTracker);
            output.AddWarningConditionally(Warnings.AllowPartiallyTrustedCallersClash, builtAssembly.AllowPartiallyTrustedCallersAttributeClashExists);

            // Signing happens only after Instrument has returned. The signer's output is logged
            // only when verbose logging is on.
            if (instrumentationParameters.AssemblyKeyFile != null)
            {
                PerfTracker.TrackActivity("Re-sign assembly", () =>
                    {
                        Logger.LogLine("Re-signing assembly using key: " + instrumentationParameters.AssemblyKeyFile);
                        var assemblySigner = new AssemblySigner();
                        var signingOutput = assemblySigner.SignAssemblyWithKey(output.CompiledAssemblyFilePath, instrumentationParameters.AssemblyKeyFile);
                        if(instrumentationParameters.VerboseLogging)
                            Logger.LogLine(signingOutput);
                    });
            }
        }
    }
}
