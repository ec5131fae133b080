/*
 * Holds the settings for one test environment as a plain property bag with no logic of its own, so
 * every value is set and read elsewhere. The [Serializable] attribute lets runtime formatters copy
 * an instance by value, for example across an application domain boundary.
 */
#region Using Directives

using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.TestRuntime.RuntimeDataInspection;

#endregion

namespace nCrunch.TestExecution
{
	[Serializable]
	public class TestEnvironmentConfig
	{
        public ComponentUniqueName TestComponentUniqueName { get; set; }
        public LogVerbosity LogVerbosity { get; set; }
        public FilePath ReferencedAssembliesStoragePath { get; set; }
        public FilePath TestAssemblyFilePath { get; set; }
        /// <summary>
        /// These two lists have the same names and types as the exclusion lists on
        /// TestFrameworkDescription, and hold file specifications rather than resolved paths.
        /// </summary>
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
        /// The four Rdi members use types from the imported
        /// nCrunch.TestRuntime.RuntimeDataInspection namespace: one storage directory and three
        /// configuration objects.
        /// </summary>
        public DirectoryPath RdiSnapshotStoragePath { get; set; }
        public RdiRuntimeConfig RdiConfig { get; set; }
        public RdiRuntimeDataCapturerSet RdiDataCapturerSet { get; set; }
        public RdiTypeHandlingStrategyIndex RdiTypeHandlingStrategyIndex { get; set; }
	}
}
