/*
 * Defines the coverage marker styles, the processor architecture choice, and the display names and
 * descriptions of global settings. Explicit enum values line up numbers shared between the two
 * marker style enums. GlobalConfigConstants pairs a Name_ constant with a Description_ constant
 * for each setting except the test filter, which has only a name.
 */
using System.Linq;

namespace nCrunch.Core.Configuration
{
    /// <summary>
    /// Members take the default values 0 to 4 in order, so Circle through Rectangle share numbers
    /// with CoverageMarkerStyle's 0 to 3. HorizontalLineMarkersWithSavesFromStart, value 4, has no
    /// named counterpart there, so casting it to CoverageMarkerStyle gives an unnamed value.
    /// </summary>
    public enum AvailableCoverageMarkerStyle
    {
        Circle,
        SmallCircle,
        VerticalLine,
        Rectangle,
        HorizontalLineMarkersWithSavesFromStart
    }

    /// <summary>
    /// Negative values hold marker shapes that have no member in AvailableCoverageMarkerStyle,
    /// which leaves 0 to 3 matching it.
    /// </summary>
    public enum CoverageMarkerStyle
    {
        SmallCircleWithNib = -4,
        CrossedCircle = -3,
        Arrow = -2,
        Cross = -1,
        Circle = 0,
        SmallCircle = 1,
        VerticalLine = 2,
        Rectangle = 3,

        /// <summary>
        /// Each alias shares its value with a shape above. For example, Partial is SmallCircle (1)
        /// and InlineTest is SmallCircleWithNib (-4), so Enum.ToString on such a value may return
        /// either name.
        /// </summary>
        Full = Circle, Partial = SmallCircle, InlineTest = SmallCircleWithNib, InlineTestIgnored = CrossedCircle, InlineException = Cross
    }

    /// <summary>
    /// AutoDetect is 0, so a default or unset value means auto detection; x86 is 1 and x64 is 2.
    /// </summary>
    public enum CustomProcessorArchitecture
    {
        AutoDetect = 0,
        x86 = 1,
        x64 = 2
    }

    /// <summary>
    /// The names and descriptions are compile-time constants, so their text is copied into calling
    /// code when that code is compiled.
    /// </summary>
    public static class GlobalConfigConstants
    {
        /// <summary>
        /// This is the only setting here without a matching Description_ constant.
        /// </summary>
        public const string Name_TestFilter = "Tests to execute on this machine";

        public const string Name_WorkspaceBasePath = "Workspace base path";
        public const string Description_WorkspaceBasePath = "Defines a directory path where NCrunch temporary workspaces will be stored while running builds and tests.  If left blank, this will default to the windows temp directory.  DO NOT SET THIS TO A DIRECTORY THAT CONTAINS YOUR DATA AS NCRUNCH WILL REGULARLY REMOVE FILES FROM THE WORKSPACE BASE PATH.  Setting this to the file path on a RAM-drive will greatly improve performance.";

        public const string Name_UseHostedTaskRunner = "Use hosted task runner";
        public const string Description_UseHostedTaskRunner = "Set to TRUE is NCrunch is to obtain low level control of the task runner processes used to execute builds and tests.  If you need to disable this setting for NCrunch to work correctly, please contact NCrunch support immediately as unhosted task runners will be removed in future versions of NCrunch.";

        public const string Name_BuildProcessMemoryLimit = "Build process memory limit (in bytes)";
        public const string Description_BuildProcessMemoryLimit = "Defines the maximum amount of memory (in bytes) an NCrunch build process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.";

        public const string Name_TestProcessMemoryLimit = "Test process memory limit (in bytes)";
        public const string Description_TestProcessMemoryLimit = "Defines the maximum amount of memory (in bytes) an NCrunch test process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.";

        public const string Name_MaxNumberOfProcessingThreads = "Max number of processing threads";
        public const string Description_MaxNumberOfProcessingThreads = "Defines the maximum number of background activites to be performed by the build/execution engine concurrently.  Increasing this will greatly improve response time at the expense of additional system load.  Note that some integration tests do not handle concurrent execution particularly well.";

        public const string Name_MaxTestRunnerProcessesToPool = "Max number of test runner processes to pool";
        public const string Description_MaxTestRunnerProcessesToPool = "Defines the maximum number of NCrunch test runner processes that are allowed to sit idle at any one time, not including processes that are required to support parallel execution.  Set this to 0 if you wish to make NCrunch more memory efficient at the expense of engine performance.";

        public const string Name_LogVerbosity = "Logging verbosity";
        public const string Description_LogVerbosity = "Controls the level of detail when reporting logs from the build/execution engine.  A higher verbosity will provide more information at the expense of engine performance.";

        public const string Name_TerminateTestRunnerTasksOnExecutionComplete = "Terminate test runner tasks when all test execution is complete";
        public const string Description_TerminateTestRunnerTasksOnExecutionComplete = "When this setting is enabled, NCrunch will auto-terminate test runner executables when no tests are left to be executed.  While this may improve the memory-efficiency of NCrunch, it also means that pre-loaded task runner executables will be unavailable for processing of newly queued tests.";


        public const string Name_ControlCoresUsedForTestExecution = "Control cores used for test execution";
        public const string Description_ControlCoresUsedForTestExecution = "Determines whether NCrunch should try to lock each test to run on a separate CPU core.  The number of required cores for each test is determined by UsesThreadsAttribute.  This can help to contain tests so they don't overconsume CPU resources, but can also lead to underutilisation depending on resource demands.";
    }
}
