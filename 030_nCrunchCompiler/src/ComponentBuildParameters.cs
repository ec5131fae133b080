/*
 * Carries every setting the build process needs to build one component, as a serializable set of
 * properties with no logic of its own. A caller fills the settable properties before handing the
 * object over. The constructor starts both lists empty. DisabledBuildTargets cannot be replaced
 * because its setter is private, so callers add to that list, while AssemblyReferences may be
 * reassigned.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.PlatformTypes;

namespace nCrunch.Compiler
{
    /// <summary>
    /// The instructions for building one component in the build process: the project and its
    /// XML, its references and how the build is to be run.
    /// </summary>
    [Serializable]
    public class ComponentBuildParameters
    {
        public ComponentBuildParameters()
        {
            AssemblyReferences = new List<AssemblyReferenceFile>();
            DisabledBuildTargets = new List<string>();
        }

        public FilePath ProjectFilePath { get; set; }
        public FilePath OriginalProjectFilePathOnClient { get; set; }
        public FilePath OriginalProjectPath { get; set; }
        public FilePath OriginalSolutionPath { get; set; }
        public string SolutionName { get; set; }
        public DirectoryPath SolutionDir { get; set; }
        public BuildXml BuildXml { get; set; }
        public FilePath LinkedServerProject { get; set; }
        public LoadOutput LoadOutput { get; set; }
        public IBuildPlatformType PlatformType { get; set; }
        /// <summary>
        /// Typed as IList, so an array assigned here would be fixed size and throw on Add.
        /// </summary>
        public IList<AssemblyReferenceFile> AssemblyReferences { get; set; }
        public bool CopyReferencedAssembliesToWorkspace { get; set; }
        public FilePath AssemblyKeyFile { get; set; }
        public string UseBuildConfiguration { get; set; }
        public string UseBuildPlatform { get; set; }
        public bool RunPreBuildEvents { get; set; }
        public bool RunPostBuildEvents { get; set; }
        public MSBuildLogVerbosity MSBuildLogLevel { get; set; }
        public bool WriteBuildLog { get; set; }
        public DirectoryPath OutputPathInBuildXml { get; set; }
        public bool OverrideOutputPath { get; set; }
        public EffectiveProcessorArchitecture BuildProcessProcessorArchitecture { get; set; }
        public DotNetClassicFrameworkVersion BuildProcessFrameworkVersion { get; set; }
        public string PrepareForBuildDependsOn { get; set; }
        public string AfterMicrosoftNETSdkTargets { get; set; }
        public string CustomAfterMicrosoftCommonTargets { get; set; }
        /// <summary>
        /// Not set by the constructor, like the other array properties
        /// (PromotedTransitiveFrameworkReferences, AllowedCpuCores), so it stays null unless a
        /// caller assigns it.
        /// </summary>
        public CustomVariable[] CustomBuildProperties { get; set; }
        public ProjectAssetsJson ProjectAssetsJson { get; set; }
        public NugetPropsFile NugetPropsFile { get; set; }
        public NugetTargetsFile NugetTargetsFile { get; set; }
        public string TargetFramework { get; set; }
        public string[] PromotedTransitiveFrameworkReferences { get; set; }
        public DotNetCoreSdkVersion DotNetCoreSdkVersion { get; set; }
        /// <summary>
        /// Serialized with the object, so targets added before it is handed over reach the build
        /// process.
        /// </summary>
        public List<string> DisabledBuildTargets { get; private set; }
        public BuildTimeSnapshotComponentEventSet BuildTimeEvents { get; set; }
        public PerfTracker PerfTracker { get; set; }

        /// <summary>
        /// The cores the build may run on, and the engine task's log id, which the build
        /// process logs under.
        /// </summary>
        public int[] AllowedCpuCores { get; set; }
        public TaskLogId TaskLogId { get; set; }
    }
}
