/*
 * A serializable, settable bag of settings for the environment a test task runs in. It covers the
 * component identity, log verbosity, the assembly paths loaded into or referenced by the test
 * domain, solution and project locations, the default timeout, the preload flag and task settings.
 * It also holds the storage path and configuration for runtime data inspection. It contains no
 * behaviour of its own.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Settings;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestEnvironmentConfig
    {
        public ComponentUniqueName TestComponentUniqueName { get; set; }
        public LogVerbosity LogVerbosity { get; set; }
        public FilePath ReferencedAssembliesStoragePath { get; set; }
        public FilePath TestAssemblyFilePath { get; set; }

        public FileSpec[] AssembliesExcludedFromAbnormalReferenceResolutionChecking { get; set; }
        public FileSpec[] AssembliesExcludedFromPreloading { get; set; }
        public FilePath ConfigFilePath { get; set; }
        public FilePath[] AssembliesInDomain { get; set; }
        public FilePath[] OriginalReferencedAssemblies { get; set; }
        public FilePath[] ExplicitlyReferencedAssembliesInDomain { get; set; }
        public FilePath[] ImplicitlyReferencedAssembliesInDomain { get; set; }
        public FilePath[] TestFrameworkAssemblies { get; set; }
        public DirectoryPath RuntimeWorkspacePath { get; set; }
        public DirectoryPath SolutionDirectory { get; set; }
        public FilePath OriginalSolutionFilePath { get; set; }
        public FilePath OriginalProjectFilePath { get; set; }
        public int DefaultTimeout { get; set; }
        public bool PreLoadAssemblies { get; set; }
        public TaskSettings TaskSettings { get; set; }
        /// <summary>
        /// When this is null, TestExecutionMonitor neither starts nor stops the runtime data event
        /// listener. When it is set, each test gets a subdirectory named by its storage id.
        /// </summary>
        public DirectoryPath RdiSnapshotStoragePath { get; set; }
        public RdiRuntimeConfig RdiConfig { get; set; }
        public RdiRuntimeDataCapturerSet RdiDataCapturerSet { get; set; }
        public RdiTypeHandlingStrategyIndex RdiTypeHandlingStrategyIndex { get; set; }
    }
}
