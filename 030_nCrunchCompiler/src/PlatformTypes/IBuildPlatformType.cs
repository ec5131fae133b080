using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;

namespace nCrunch.Compiler.PlatformTypes
{
    /// <summary>
    /// What builds and instrumentation need to know of the platform (.NET Framework or .NET Core)
    /// a component targets. Its PlatformType and runtime assembly paths are those of the execution
    /// side (IExecutionPlatformType), so a platform type serving both has each member once.
    /// </summary>
    public interface IBuildPlatformType : IExecutionPlatformType
    {
        bool UsesMSTestDeploymentDirectories { get; }

        /// <summary>
        /// The listener types of the runtime assembly for this platform, which instrumented code
        /// calls.
        /// </summary>
        EventListenerTypes GetEventListenerTypesForInstrumentation(CilContext context);

        /// <summary>
        /// The references a built assembly is loaded with for instrumentation: those of its build
        /// and the framework assemblies they imply.
        /// </summary>
        FilePath[] GetAssemblyReferenceFilePathsForInstrumentation(DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild);

        IBuildTargetRemover GetBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters, BuildImportInjectionPoint injectionPoint);

        /// <summary>
        /// Completes the analysis build's result from what only the platform knows, such as its
        /// framework version.
        /// </summary>
        void ProcessBuildAnalysisResult(LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters, string[] importedTargetFiles);
    }
}
