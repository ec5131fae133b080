/*
 * Declares the engine's configurable options as public instance fields. Each is a
 * NonComponentSetting or ComponentTaskSetting built from an id string, a display label, a category
 * label, two SettingKind masks, a default value and description text. NonComponentSetting entries
 * also get a fourth argument that is either null or an EngineResetChangeHandler, whose
 * OnSettingValueChanged publishes a SystemResetRequiredEvent. Every CoreSettings instance builds
 * its own setting objects from these initializers, so defaults read from static members are
 * captured when the instance is constructed. RdiStorageSettingsAreSpecified reads the RDI storage
 * value from the CoreSettings registered with ServiceLocator.
 */
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Compiler;
using nCrunch.Core.Configuration;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.TestExecution;

namespace nCrunch.Core.Settings
{
    public class CoreSettings
    {
        /// <summary>
        /// Public and writable, but each CoreSettings reads it only once, when its
        /// MaxNumberOfProcessingThreads initializer runs, so later changes do not reach instances
        /// that already exist.
        /// </summary>
        public static uint DefaultMaxNumberOfProcessingThreads = 1u;

        /// <summary>
        /// Holds the same text as the id literal given to the LogVerbosity setting below; the two
        /// are separate literals and must be changed together to stay equal.
        /// </summary>
        public const string LogVerbosityId = "LogVerbosity";

        /// <summary>
        /// True only when a storage value exists and lists at least one directory; with the null
        /// default of RdiStorageSettings, or an empty Directories collection, it is false.
        /// </summary>
        public bool RdiStorageSettingsAreSpecified
        {
            get
            {
                // Reads through the CoreSettings instance registered with ServiceLocator rather
                // than through this instance, so the answer comes from the registered one even
                // when this object differs.
                var settings = ServiceLocator.Get<CoreSettings>().RdiStorageSettings.Get();
                if (settings == null || settings.Directories.Count == 0)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// The default is null, and the description names the fallback location used when no
        /// directory is set; the first mask is Engine and GridHost, the second Machine and User.
        /// </summary>
        public NonComponentSetting<DirectoryPath> LogOutputDirectory = new NonComponentSetting<DirectoryPath>(
            "LogOutputDirectory",
            "Logging output directory",
            "Logging",
            null,
            SettingKind.Engine | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
                null,
            "Specifies a directory used to hold trace and error logs when 'Log to file' is enabled for console and grid hosts. The host must have write access. If omitted, logs are written under the current user's local application data directory in NCrunch\\Logs.");

        /// <summary>
        /// Defaults to false, so file logging stays off until set; going by its description,
        /// LogOutputDirectory only matters once this is true.
        /// </summary>
        public NonComponentSetting<bool> LogToFile = new NonComponentSetting<bool>(
            "LogToFile",
            "Log to file",
            "Logging",
            null,
            SettingKind.Engine | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            false,
            "Set to TRUE to write rolling trace and error logs for console and grid hosts. File logging can affect performance, especially at detailed verbosity. Rolled files are retained until deleted.");

        /// <summary>
        /// Takes its default from DefaultMaxNumberOfProcessingThreads at construction, and its
        /// first mask adds Console to Engine and GridHost; being uint, it cannot hold a negative
        /// count.
        /// </summary>
        public NonComponentSetting<uint> MaxNumberOfProcessingThreads = new NonComponentSetting<uint>(
            "MaxNumberOfProcessingThreads",
            "Max number of processing threads",
            "Performance",
            null,
            SettingKind.Engine | SettingKind.Console | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            DefaultMaxNumberOfProcessingThreads,
            "Defines the maximum number of background activites to be performed by the build/execution engine concurrently.  Increasing this will greatly improve response time at the expense of additional system load.  Note that some integration tests do not handle concurrent execution particularly well.");

        /// <summary>
        /// Carries an EngineResetChangeHandler, so a change publishes a SystemResetRequiredEvent;
        /// unlike the host settings above, its second mask is Solution, and a null default selects
        /// the folder named in the description.
        /// </summary>
        public NonComponentSetting<string> NCrunchCacheStoragePath = new NonComponentSetting<string>(
            "NCrunchCacheStoragePath",
            "NCrunch cache storage path",
            "General",
            new EngineResetChangeHandler(),
            SettingKind.Engine | SettingKind.Library,
            SettingKind.Solution,
            null,
            "Specifies the directory (relative to the solution file) to be used for the storage of NCrunch cache data (i.e. '..\\MyNCrunchData').  Leave blank to default to _NCrunch_SOLUTIONNAME under the solution directory.  It is also possible to specify environment variables (i.e. %MyRootDir%\\NCrunchCache)");

        /// <summary>
        /// Defaults to false, which keeps idle runner processes alive for newly queued tests,
        /// trading memory for start-up time.
        /// </summary>
        public NonComponentSetting<bool> TerminateTestRunnerTasksOnExecutionComplete = new NonComponentSetting<bool>(
            "TerminateTestRunnerTasksOnExecutionComplete",
            "Terminate test runner tasks when all test execution is complete",
            "Performance",
            null,
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            false,
            "When this setting is enabled, NCrunch will auto-terminate test runner executables when no tests are left to be executed.  While this may improve the memory-efficiency of NCrunch, it also means that pre-loaded task runner executables will be unavailable for processing of newly queued tests.");

        /// <summary>
        /// The field shares its name with its WorkspaceBasePath type, but in the type-argument
        /// position C# resolves the name to the type; it carries an EngineResetChangeHandler and a
        /// null default.
        /// </summary>
        public NonComponentSetting<WorkspaceBasePath> WorkspaceBasePath = new NonComponentSetting<WorkspaceBasePath>(
            "WorkspaceBasePath",
            "Workspace base path",
            "General",
            new EngineResetChangeHandler(),
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            null,
            "Defines a directory path where NCrunch temporary workspaces will be stored while running builds and tests.  If left blank, this will default to the windows local application data directory on client machines and 'SystemDrive:\\NCrunch Grid Node\\Workspaces' for grid nodes.  DO NOT SET THIS TO A DIRECTORY THAT CONTAINS YOUR DATA AS NCRUNCH WILL REGULARLY REMOVE FILES FROM THE WORKSPACE BASE PATH.  Setting this to the file path on a RAM-drive will greatly improve performance.");

        /// <summary>
        /// Defaults to 200000000 bytes, about 190.7 MiB; per the description 0 means no limit, and
        /// a change triggers a reset through its EngineResetChangeHandler.
        /// </summary>
        public NonComponentSetting<ulong> BuildProcessMemoryLimit = new NonComponentSetting<ulong>(
            "BuildProcessMemoryLimit",
            "Build process memory limit (in bytes)",
            "Performance",
            new EngineResetChangeHandler(),
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            200000000,
            "Defines the maximum amount of memory (in bytes) an NCrunch build process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.");

        /// <summary>
        /// Defaults to 0, so test processes have no memory limit until one is set, unlike the build
        /// process limit above.
        /// </summary>
        public NonComponentSetting<ulong> TestProcessMemoryLimit = new NonComponentSetting<ulong>(
            "TestProcessMemoryLimit",
            "Test process memory limit (in bytes)",
            "Performance",
            new EngineResetChangeHandler(),
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            0,
            "Defines the maximum amount of memory (in bytes) an NCrunch test process is allowed to use before it is marked for recycling.  No limit will be enforced when this is set to 0.");

        /// <summary>
        /// Defaults to 1u, letting one idle runner process wait; 0 keeps none idle apart from those
        /// needed for parallel execution.
        /// </summary>
        public NonComponentSetting<uint> MaxTestRunnerProcessesToPool = new NonComponentSetting<uint>(
            "MaxTestRunnerProcessesToPool",
            "Max number of test runner processes to pool",
            "Performance",
            null,
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            1u,
            "Defines the maximum number of NCrunch test runner processes that are allowed to sit idle at any one time, not including processes that are required to support parallel execution.  Set this to 0 if you wish to make NCrunch more memory efficient at the expense of engine performance.");

        /// <summary>
        /// Written as Common.Logging.LogVerbosity.Normal because inside this class a bare
        /// LogVerbosity in an expression names this field, not the enum type.
        /// </summary>
        public NonComponentSetting<LogVerbosity> LogVerbosity = new NonComponentSetting<LogVerbosity>(
            "LogVerbosity",
            "Log verbosity",
            "General",
            null,
            SettingKind.Engine | SettingKind.Console | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            Common.Logging.LogVerbosity.Normal,
            "Controls the level of detail when reporting logs from the build/execution engine.  A higher verbosity will provide more information at the expense of engine performance.");

        /// <summary>
        /// Each CoreSettings gets its own empty CapabilitySet as the default, since the initializer
        /// runs once per instance; per the description, tests needing a capability missing from
        /// this list do not run here.
        /// </summary>
        public NonComponentSetting<CapabilitySet> Capabilities = new NonComponentSetting<CapabilitySet>(
            "Capabilities",
            "Capabilities of this computer",
            "General",
            null,
            SettingKind.Engine | SettingKind.Console | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            new CapabilitySet(),
            "Allows you to specify a list of 'capabilities' that apply to this computer.  Tests requiring a capability (using NCrunch.Framework.RequiresCapabilityAttribute) that is not provided will not be executed on this computer.  Capabilities are specified as a list of strings, with each individual capability existing on a new line.");

        /// <summary>
        /// ComponentTaskSetting entries are built without a change-handler argument; the masks here
        /// are Library, AnalysisTask and BuildTask, then Solution and Project, and a null default
        /// lets the build tool be picked automatically.
        /// </summary>
        public ComponentTaskSetting<BuildEngineId> BuildSdk = new ComponentTaskSetting<BuildEngineId>(
            "BuildSdk",
            "Build SDK",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            null,
            "Specifies the version of MSBuild that should be used to build projects.  This can be either a version of MSBuild packaged with Visual Studio, or a version of the dotnet SDK installed on the machine.  When set to null, this will default to the most appropriate installed version of MSBuild for the current environment.");

        /// <summary>
        /// The default is an empty array allocated for each CoreSettings instance, so no custom
        /// build properties are passed until some are configured.
        /// </summary>
        public ComponentTaskSetting<CustomVariable[]> CustomBuildProperties = new ComponentTaskSetting<CustomVariable[]>(
            "CustomBuildProperties",
            "Custom build properties",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            new CustomVariable[0],
            "Allows you to specify a range of MSBuild property values that will be passed by NCrunch into MSBuild when it loads or builds a project.  This can be used to implement alternative build behaviour for NCrunch, or to patch up compatibility problems with some toolsets.");

        /// <summary>
        /// Defaults to Minimal; the description warns that more detailed verbosity makes builds
        /// much slower.
        /// </summary>
        public ComponentTaskSetting<MSBuildLogVerbosity> BuildLogVerbosity = new ComponentTaskSetting<MSBuildLogVerbosity>(
            "BuildLogVerbosity",
            "Build log verbosity",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            MSBuildLogVerbosity.Minimal,
            "Sets the MSBuild log verbosity when building this project under NCrunch.  Log messages will be piped to the text pane in the NCrunch Processing Window.  More detailed verbosity can help with troubleshooting build issues but will result in significantly higher build times.  Adjust for troubleshooting only.");

        /// <summary>
        /// Defaults to true; coverage, AnalyseExecutionTimes and EnableRdi all depend on it per
        /// their descriptions, so turning it off disables them for the project.
        /// </summary>
        public ComponentTaskSetting<bool> InstrumentOutputAssembly = new ComponentTaskSetting<bool>(
            "InstrumentOutputAssembly",
            "Instrument output assembly",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            true,
            "If set to TRUE, the build engine will instrument the output assembly of this project for runtime analysis.  Note that instrumentation is required for code coverage to work for this project.");

        /// <summary>
        /// Defaults to false, which keeps referenced assemblies out of the component workspace and
        /// favours build speed.
        /// </summary>
        public ComponentTaskSetting<bool> CopyReferencedAssembliesToWorkspace = new ComponentTaskSetting<bool>(
            "CopyReferencedAssembliesToWorkspace",
            "Copy referenced assemblies to workspace",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "Set to TRUE if referenced assemblies are to be copied into this component's workspace when executing its tests.  Turning this on can provide compatibility for tests that require this - at the expense of build performance.  This property could be compared to disabling 'shadow copy' for a standard test runner.");

        /// <summary>
        /// Defaults to false; only pre-build event properties from the project file are skipped,
        /// and custom pre-build targets still run.
        /// </summary>
        public ComponentTaskSetting<bool> RunPreBuildEvents = new ComponentTaskSetting<bool>(
            "RunPreBuildEvents",
            "Run pre-build events",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "Set to TRUE if pre-build events that are tied to this project are to run as part of the build process.  This setting only controls events tied to pre-build properties specified in a project file.  Custom pre-build TARGETS will always run regardless of this setting.");

        /// <summary>
        /// Mirrors RunPreBuildEvents for post-build events, with the same false default.
        /// </summary>
        public ComponentTaskSetting<bool> RunPostBuildEvents = new ComponentTaskSetting<bool>(
            "RunPostBuildEvents",
            "Run post-build events",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "Set to TRUE if post-build events that are tied to this project are to run as part of the build process.  This setting only controls events tied to post-build properties specified in a project file.  Custom post-build TARGETS will always run regardless of this setting.");

        /// <summary>
        /// Defaults to false, which leaves signing as the project itself configures it.
        /// </summary>
        public ComponentTaskSetting<bool> PreventSigningOfAssembly = new ComponentTaskSetting<bool>(
            "PreventSigningOfAssembly",
            "Prevent signing of output assembly",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "Set to TRUE to prevent the signing of this project's output assembly when the project is built by NCrunch.  This can be used to work around signing related issues when using NCrunch (such as when using a password protected key file).");

        /// <summary>
        /// Like every "Test Settings" entry here, its first mask is only Library and AnalysisTask,
        /// without BuildTask; it defaults to true.
        /// </summary>
        public ComponentTaskSetting<bool> TrackFileDependencies = new ComponentTaskSetting<bool>(
            "TrackFileDependencies",
            "Track file dependencies",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            true,
            "If set to TRUE, NCrunch will monitor files accessed by tests within this project for improved impact detection.");

        /// <summary>
        /// Defaults to true; per the description, disabling it gives a small speed gain but lets a
        /// stack overflow wipe out test data.
        /// </summary>
        public ComponentTaskSetting<bool> DetectStackOverflow = new ComponentTaskSetting<bool>(
            "DetectStackOverflow",
            "Detect stack overflow",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            true,
            "If set to TRUE, NCrunch will attempt to automatically intercept any stack overflow error caused by code under test.  Disabling this setting can marginally improve performance of code under test at the expense of allowing stack overflows to wipe out relevant test data.");

        /// <summary>
        /// Defaults to false, which leaves assembly loading to the runtime's normal resolution.
        /// </summary>
        public ComponentTaskSetting<bool> PreloadReferencedAssemblies = new ComponentTaskSetting<bool>(
            "PreloadReferencedAssemblies",
            "Pre-load all assembly references into test environment",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "If set to TRUE, NCrunch will automatically pre-load all assembly references required by this project into the test environment before executing tests.  This can be used to enforce stricter control over the CLR's runtime assembly resolution logic at the expense of a longer time taken to initialise the test environment.");

        /// <summary>
        /// Defaults to false, so an inconclusive result counts as failing rather than passing.
        /// </summary>
        public ComponentTaskSetting<bool> ConsiderInconclusiveTestsAsPassing = new ComponentTaskSetting<bool>(
            "ConsiderInconclusiveTestsAsPassing",
            "Consider inconclusive tests as passing",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "If set to TRUE, NCrunch will consider tests with an inconclusive status to be passing tests.  If set to FALSE, NCrunch will consider all inconclusive tests to be failing.");

        /// <summary>
        /// Defaults to true, which shadow-copies static references into workspaces; false makes
        /// builds reference them directly from the solution.
        /// </summary>
        public ComponentTaskSetting<bool> IncludeStaticReferencesInWorkspace = new ComponentTaskSetting<bool>(
            "IncludeStaticReferencesInWorkspace",
            "Include static references in workspace",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            true,
            "If set to TRUE, NCrunch will shadow-copy statically referenced assemblies for this project into the workspaces it uses to build and run tests.  Disabling this feature will trigger NCrunch to reference static assemblies directly from your solution instead of the workspace, and should only be used if you are experiencing problems.");

        /// <summary>
        /// Null keeps the default platform; a value such as "x86" or "AnyCPU" is passed as the
        /// $(Platform) build property.
        /// </summary>
        public ComponentTaskSetting<string> UseBuildPlatform = new ComponentTaskSetting<string>(
            "UseBuildPlatform",
            "Use build platform",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            null,
            "Specifies a custom build platform to use (i.e. 'x86', 'AnyCPU') when building this component.  Leaving this blank will use the MSBuild default.  This is represented in the underlying .proj file with the $(Platform) build property.");

        /// <summary>
        /// Follows the same pattern as UseBuildPlatform but feeds $(Configuration); null leaves the
        /// default configuration.
        /// </summary>
        public ComponentTaskSetting<string> UseBuildConfiguration = new ComponentTaskSetting<string>(
            "UseBuildConfiguration",
            "Use build configuration",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            null,
            "Specifies a custom build configuration to use (i.e. 'DEBUG', 'RELEASE') when building this component.  Leaving this blank will use the MSBuild default.  This is represented in the underlying .proj file with the $(Configuration) build property.");

        /// <summary>
        /// Defaults to X86 and sets the architecture of the build process only; UseBuildPlatform
        /// sets the architecture of the built assembly.
        /// </summary>
        public ComponentTaskSetting<EffectiveBuildProcessorArchitecture> BuildProcessArchitecture =
            new ComponentTaskSetting<EffectiveBuildProcessorArchitecture>(
                "BuildProcessArchitecture",
                "Build process CPU architecture",
                "Build Settings",
                SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
                SettingKind.Solution | SettingKind.Project,
                EffectiveBuildProcessorArchitecture.X86,
                "Controls the CPU architecture used when loading MSBuild and building this project.  You can set this to x64 if you are making use of custom x64 build tasks during your build.  Note: This configuration will NOT control the processor architecture of the output assembly, for this, refer to 'Use build platform' instead.");

        /// <summary>
        /// Null means no proxy; when set, every test task runs through the executable at the given
        /// full path.
        /// </summary>
        public ComponentTaskSetting<string> ProxyProcessPath = new ComponentTaskSetting<string>(
            "ProxyProcessPath",
            "Proxy process file path",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            null,
            "Can be used to specify the full file path of a proxy process that will be used for the execution of all test tasks.  This can be used to configure custom profilers and mocking frameworks to work with NCrunch.");

        /// <summary>
        /// Defaults to AutoDetect and, per the description, only applies to projects built for
        /// AnyCPU.
        /// </summary>
        public ComponentTaskSetting<CustomProcessorArchitecture> UseCPUArchitecture = new ComponentTaskSetting<CustomProcessorArchitecture>(
            "UseCPUArchitecture",
            "Use CPU architecture",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            CustomProcessorArchitecture.AutoDetect,
            "Specifies a custom CPU architecture to use when NCrunch is loading this assembly into a test environment.  This setting only applies for projects set to build to a platform of AnyCPU.  You can use this to force NCrunch to use a different CPU architecture to that usually used when running tests over the project.");

        /// <summary>
        /// Defaults to 60000 ms, which is 60 seconds per test; 0 disables the timeout, and Timeout
        /// attributes on individual tests override it.
        /// </summary>
        public ComponentTaskSetting<int> DefaultTestTimeout = new ComponentTaskSetting<int>(
            "DefaultTestTimeout",
            "Default test timeout",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            60000,
            "Specifies the default time (in milliseconds) to wait for a single test to execute, before execution times out.  This can be controlled on a more granular level by setting Timeout attributes on tests.  Set to 0 to disable timeout.");

        /// <summary>
        /// Defaults to false and carries an EngineResetChangeHandler, so switching it publishes a
        /// SystemResetRequiredEvent; per the description, each test's core count comes from
        /// UsesThreadsAttribute.
        /// </summary>
        public NonComponentSetting<bool> ControlCoresUsedForTestExecution = new NonComponentSetting<bool>(
            "ControlCoresUsedForTestExecution",
            "Control cores used for test execution",
            "Performance",
            new EngineResetChangeHandler(),
            SettingKind.Engine | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            false,
            "Determines whether NCrunch should try to lock each test to run on a separate CPU core.  The number of required cores for each test is determined by UsesThreadsAttribute.  This can help to contain tests so they don't overconsume CPU resources, but can also lead to underutilisation depending on resource demands.");

        /// <summary>
        /// Defaults to true, but it only works when InstrumentOutputAssembly is also enabled.
        /// </summary>
        public ComponentTaskSetting<bool> AnalyseExecutionTimes = new ComponentTaskSetting<bool>(
            "AnalyseExecutionTimes",
            "Analyse line execution times",
            "Test Settings",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            true,
            "If set to TRUE, NCrunch will profile the code under test to analyse execution times and identify hotspots.  For this feature to work, the 'Instrument output assembly' build option must be enabled.");

        /// <summary>
        /// Defaults to false; when set, the component's build log goes to its workspace and the
        /// analysis build log goes to the project directory.
        /// </summary>
        public ComponentTaskSetting<bool> WriteBuildLog = new ComponentTaskSetting<bool>(
            "WriteBuildLog",
            "Write build log",
            "Build Settings",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.BuildTask,
            SettingKind.Solution | SettingKind.Project,
            false,
            "Write the build log of this component to the workspace directory. The build log of the analysis step is written to the project directory under the name: NCrunch.ProjectName_AnalysisBuild.xml/log.");

        /// <summary>
        /// The id passed is "EnableRDI", which differs in case from the field name, and that string
        /// rather than the field name identifies the setting; it defaults to false and also needs
        /// InstrumentOutputAssembly.
        /// </summary>
        public ComponentTaskSetting<bool> EnableRdi =
            new ComponentTaskSetting<bool>(
                "EnableRDI",
                "Enable RDI",
                "Runtime Data Inspection",
                SettingKind.Library | SettingKind.AnalysisTask,
                SettingKind.Solution | SettingKind.Project,
                false,
                "If set to TRUE, NCrunch will collect data from variables, fields, parameters and method return results while executing tests.  This data can then be inspected in the IDE.  For this feature to work, the 'Instrument output assembly' build option must be enabled.");

        /// <summary>
        /// Defaults to true and supplies the line-by-line flow data that RDI overlays display.
        /// </summary>
        public ComponentTaskSetting<bool> CollectControlFlow =
            new ComponentTaskSetting<bool>(
                "CollectControlFlow",
                "Collect control flow during execution",
                "Runtime Data Inspection",
                SettingKind.Library | SettingKind.AnalysisTask,
                SettingKind.Solution | SettingKind.Project,
                true,
                "If set to TRUE, NCrunch will collect detailed data describing the flow of execution control through code.  This allows RDI to report context sensitive line-by-line execution when RDI overlays are open in the UI.");

        /// <summary>
        /// The id "RestrictToString" is shorter than the field name; like NCrunchCacheStoragePath,
        /// its second mask is Solution and it carries an EngineResetChangeHandler, and it defaults
        /// to true.
        /// </summary>
        public NonComponentSetting<bool> RestrictToStringUsage = new NonComponentSetting<bool>(
            "RestrictToString",
            "Restrict ToString usage to avoid side-effects",
            "Runtime Data Inspection",
            new EngineResetChangeHandler(),
            SettingKind.Engine | SettingKind.Library,
            SettingKind.Solution,
            true,
            "When collecting data from objects with RDI, NCrunch will routinely call ToString() to capture meaningful information.  Sometimes calling ToString() can cause side-effects in code.  If this setting is enabled, NCrunch will not call ToString() methods that have a risk of introducing side-effects in code behaviour.");

        /// <summary>
        /// Defaults to 1048575; a larger value means fewer but larger files for the data collected
        /// during a run.
        /// </summary>
        public ComponentTaskSetting<uint> DataStorageFileSize = new ComponentTaskSetting<uint>(
            "DataStorageFileSize",
            "Collected data storage file size",
            "Runtime Data Inspection",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            1048575,
            "Specifies the max size of files used to store data from the test run when 'Enable RDI' is set to TRUE.  Increasing this value will result in a smaller number of larger files used to store data collected during execution.");

        /// <summary>
        /// Unlike the other RDI component settings, its first mask also includes Solution; strings
        /// longer than the default 256 characters are truncated.
        /// </summary>
        public ComponentTaskSetting<uint> StringLengthLimit = new ComponentTaskSetting<uint>(
            "StringLengthLimit",
            "String length limit",
            "Runtime Data Inspection",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.Solution,
            SettingKind.Solution | SettingKind.Project,
            256,
            "Specifies the max length of string values (in chars) collected during execution.  Strings beyond this length will be truncated to save space in the collection logs.  This setting exists to try and reduce the size of collection logs.");

        /// <summary>
        /// Uses the same masks as StringLengthLimit; once a method reaches the default 100000 bytes
        /// of collected data, collection for that method stops.
        /// </summary>
        public ComponentTaskSetting<uint> MethodDataLimit = new ComponentTaskSetting<uint>(
            "MethodDataLimit",
            "Method data limit",
            "Runtime Data Inspection",
            SettingKind.Library | SettingKind.AnalysisTask | SettingKind.Solution,
            SettingKind.Solution | SettingKind.Project,
            100000,
            "Specifies the max amount of data that can be collected for a single method (in bytes).  When collected data reaches this limit, no further data will be collected.  This setting exists to prevent data-heavy methods from bloating the collection logs.");

        /// <summary>
        /// Defaults to 10000 cached entries; a larger cache uses more memory during test runs but
        /// cuts the disk space logs take.
        /// </summary>
        public ComponentTaskSetting<uint> RdiCacheSize = new ComponentTaskSetting<uint>(
            "RdiCacheSize",
            "RDI cache size",
            "Runtime Data Inspection",
            SettingKind.Library | SettingKind.AnalysisTask,
            SettingKind.Solution | SettingKind.Project,
            10000,
            "Specifies the max number of data entries NCrunch is to cache in memory when writing to RDI logs.  A larger cache will result in lower disk space consumed by logs at the expense of additional memory required during test execution.");

        /// <summary>
        /// Its null default makes RdiStorageSettingsAreSpecified return false, and per the
        /// description RDI cannot run on the machine until it is set; changes publish a
        /// SystemResetRequiredEvent through its handler.
        /// </summary>
        public NonComponentSetting<RdiStorageSettings> RdiStorageSettings = new NonComponentSetting<RdiStorageSettings>(
            "RdiStorageSettings",
            "RDI storage settings",
            "Runtime Data Inspection",
            new EngineResetChangeHandler(),
            SettingKind.Library | SettingKind.GridHost,
            SettingKind.Machine | SettingKind.User,
            null,
            "Specifies directories and storage management options used for data collected by Runtime Data Inspection.  This configuration setting must be specified for RDI to be used on this machine.");
    }
}
