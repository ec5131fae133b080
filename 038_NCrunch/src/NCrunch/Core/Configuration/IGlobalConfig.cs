/*
 * Declares read-write engine-level settings: the workspace base path, capabilities, thread and
 * test runner pool sizes, memory limits for build and test processes, log verbosity, a file
 * version and raw test filter bytes.
 */
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Core.Configuration
{
    public interface IGlobalConfig
    {
        DirectoryPath WorkspaceBasePath { get; set; }
        CapabilitySet Capabilities { get; set; }
        int MaxNumberOfProcessingThreads { get; set; }
        int MaxTestRunnerProcessesToPool { get; set; }
        long BuildProcessMemoryLimit { get; set; }
        long TestProcessMemoryLimit { get; set; }
        LogVerbosity LogVerbosity { get; set; }
        bool TerminateTestRunnerTasksOnExecutionComplete { get; set; }
        int FileVersion { get; set; }
        byte[] TestFilterData { get; set; }
    }
}
