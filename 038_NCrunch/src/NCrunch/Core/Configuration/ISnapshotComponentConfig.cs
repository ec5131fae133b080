/*
 * Declares the read-write options kept for one component: build events, workspace copying,
 * instrumentation, signing, code contracts and analysis, test timeouts and ignored tests, and the
 * build configuration, platform and CPU architecture to use. Besides the properties, it has
 * methods to load from file, check whether the config file is read-only, write the values to an
 * ILogger and realign to a new project file path.
 */
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Core.Configuration
{
    public interface ISnapshotComponentConfig
    {
        /// <summary>
        /// Dispose is a plain member and does not come from IDisposable, so a variable typed as
        /// this interface cannot go in a using statement and must be disposed explicitly.
        /// </summary>
        void Dispose();
        bool IsConfigFileReadOnly();
        ITestSelector[] IgnoredTests { get; set; }
        bool CopyReferencedAssembliesToWorkspace { get; set; }
        bool IgnoreThisComponentCompletely { get; set; }
        bool RunPreBuildEvents { get; set; }
        bool RunPostBuildEvents { get; set; }
        bool PreviouslyBuiltSuccessfully { get; set; }
        bool IncludeStaticReferencesInWorkspace { get; set; }
        bool AnalyseExecutionTimes { get; set; }
        bool ConsiderInconclusiveTestsAsPassing { get; set; }
        bool AllowDynamicCodeContractChecking { get; set; }
        bool AllowStaticCodeContractChecking { get; set; }
        bool AllowCodeAnalysis { get; set; }
        bool PreloadReferencedAssemblies { get; set; }
        bool DetectStackOverflow { get; set; }
        bool AutoDetectNugetBuildDependencies { get; set; }
        int BuildPriority { get; set; }
        string UseBuildConfiguration { get; set; }
        string UseBuildPlatform { get; set; }
        bool InstrumentAssembly { get; set; }
        bool PreventSigningOfAssembly { get; set; }
        string ProxyProcessPath { get; set; }
        void LoadFromFile();
        int DefaultTestTimeout { get; set; }
        string[] AdditionalFilesToInclude { get; set; }
        string[] HiddenWarnings { get; set; }
        string[] ImplicitProjectDependencyPathsRelativeToSolutionDirectory { get; set; }
        FileSpec[] FilesExcludedFromAutoBuild { get; set; }
        CustomProcessorArchitecture UseCPUArchitecture { get; set; }
        ThreadApartmentState MSTestThreadApartmentState { get; set; }
        ProcessorArchitecture BuildProcessArchitecture { get; set; }
        void WriteToLog(ILogger logger);
        CapabilitySet RequiredCapabilities { get; set; }
        void AlignWithNewProjectFilePath(FilePath newProjectFilePath);
        bool TrackFileDependencies { get; set; }
    }
}
