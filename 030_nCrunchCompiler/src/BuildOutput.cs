using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Workspacing;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Everything a build of a component produces: the compiled assembly and its output folder,
    /// the build's messages, and the results of the tasks run on the built assembly
    /// (instrumentation, hashes, discovered tests). It is handed from the build process back to
    /// the engine.
    /// </summary>
    [Serializable]
    public class BuildOutput : TaskOutput
    {
        public BuildOutput()
        {
            BuildErrors = new List<ProjectBuildMessage>();
            BuildWarnings = new List<ProjectBuildMessage>();
            MissingFiles = new List<FilePath>();
            CopiedContentFilesByTargetFilePath = new Dictionary<FilePath, CopiedContentFile>();
            PerfTracker = new PerfTracker();
            WorkspaceErrors = new List<WorkspaceError>();
            CompiledFiles = new List<CompiledFile>();
            AnalyzerDependencies = new List<FilePath>();
        }

        public FilePath ProjFilePath { get; set; }
        public FilePath CompiledAssemblyFilePath { get; set; }
        public DirectoryPath BuildOutputDirectory { get; set; }
        public FilePath ConfigFilePath { get; set; }
        public int SnapshotVersion { get; set; }
        public TimeSpan BuildTime { get; set; }
        public PerfTracker PerfTracker { get; set; }

        public List<ProjectBuildMessage> BuildErrors { get; private set; }
        public List<ProjectBuildMessage> BuildWarnings { get; private set; }
        public List<FilePath> MissingFiles { get; private set; }

        /// <summary>
        /// The workspace the component was built in, and what went wrong while setting it up.
        /// </summary>
        public Workspace Workspace { get; set; }
        public List<WorkspaceError> WorkspaceErrors { get; private set; }
        public List<CompiledFile> CompiledFiles { get; private set; }

        /// <summary>
        /// Assemblies the project's analyzers need, added as references wherever an analyzer of
        /// this component is referenced.
        /// </summary>
        public List<FilePath> AnalyzerDependencies { get; private set; }

        /// <summary>
        /// Every assembly the component references, directly or through its references, with the
        /// references a referenced component's build output replaces swapped for that output.
        /// </summary>
        public FilePath[] DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput { get; set; }

        public Dictionary<FilePath, CopiedContentFile> CopiedContentFilesByTargetFilePath { get; set; }
        public FilePath[] AssemblyReferencesUsedDuringBuild { get; set; }
        public FilePath[] AssemblyReferencesNormallyCopiedDuringBuild { get; set; }
        public FilePath[] AssembliesForcefullyCopiedToBuildOutputDirectory { get; set; }
        public FilePath[] ApplicableTestFrameworkAssemblyFilePaths { get; set; }
        public FilePath[] ImplicitAssemblyReferences { get; set; }
        public DotNetCoreSdkVersion DotNetCoreSdkVersion { get; set; }
        public string DotNetCoreDepsFileContent { get; set; }

        public ComponentSourceLineMap SourceLineMap { get; set; }
        public InstrumentationOutput InstrumentationOutput { get; set; }
        public AssemblyClassMethodData ClassMethodData { get; set; }
        public List<DiscoveredTest> DiscoveredTests { get; set; }
        public CoverageReportStructure CoverageReportStructure { get; set; }
        public RegisteredRdiDataTypeHandler[] RdiDataTypeHandlers { get; set; }

        /// <summary>
        /// The surface hash of the built assembly, and those of the referenced components' builds
        /// this one was compiled against.
        /// </summary>
        public string AssemblySurfaceHash { get; set; }
        public Dictionary<ComponentUniqueName, string> SurfaceHashOfComponentsBuiltAgainst { get; set; }

        public bool CompileHasFailed => BuildErrors.Count > 0;

        /// <summary>
        /// Post-build tasks need a compiled assembly to work on.
        /// </summary>
        public bool CanPerformPostProcessing => !CompileHasFailed && CompiledAssemblyFilePath != null && CompiledAssemblyFilePath.Exists();

        public new void AddWarning(WarningId warning)
        {
            AddWarningWithHintText(new WarningWithHintText(warning, null));
        }

        public new void AddWarningWithHintText(WarningWithHintText warning)
        {
            Warnings.Add(warning);
            RemovedWarnings.Remove(warning.Warning);
        }

        /// <summary>
        /// A warning whose condition does not hold is marked as removed, so a warning raised by an
        /// earlier build goes away.
        /// </summary>
        public new void AddWarningConditionally(Warning warning, bool condition)
        {
            if (condition)
                AddWarning(warning.Id);
            else if (!RemovedWarnings.Contains(warning.Id))
                RemovedWarnings.Add(warning.Id);
        }
    }
}
