/*
 * Combines the build and execution platform contracts with the core engine's per-platform work.
 * This covers choosing the runtime processor architecture, preparing process load parameters, and
 * creating build extenders. It also supplies package dependencies, runtime assembly references,
 * framework comparison data and an analyzer dependency, and checks the platform before a runtime
 * environment is built.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestExecution.PlatformTypes;

namespace nCrunch.Core.PlatformTypes
{
    public interface ICorePlatformType : IBuildPlatformType, IExecutionPlatformType
    {
        /// <summary>
        /// Maps the architecture used for building to the effective architecture used by the
        /// runtime environment.
        /// </summary>
        EffectiveProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment(ProcessorArchitecture buildProcessorArchitecture);

        /// <summary>
        /// Receives the parameters object to fill for a component instead of returning a new one.
        /// </summary>
        void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, ProcessLoadParameters parameters);

        IPlatformBuildExtender CreateBuildExtender(ProcessorArchitecture buildProcessorArchitecture);

        void AllProjectsLoaded(BuildEngineId buildEngineId, IDEDescriptor ideDescriptor);

        UserNugetPackageDependency[] GetRequiredPackageDependencies(SnapshotComponent component);

        string GetNuspecVersionString();

        void CheckPlatformBeforeBuildingRuntimeEnvironment();

        FilePath GetRuntimeAssemblyReference(SnapshotComponent component, FilePath reference);
        ComparableTargetFramework GetComparableTargetFramework();
        FilePath GetExplicitAnalyzerDependency();
    }
}
