/*
 * Wraps .NET SDK work for the engine: restoring a project's packages through MSBuild, locating the
 * tool path and fallback folder per processor architecture, and checking whether a package or
 * referenced framework is installed.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;


namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public interface IDotNetCoreSdk
    {
        /// <summary>
        /// customEnvironmentVariables is optional and defaults to null.
        /// </summary>
        MSBuildInvocationResult RestorePackages(FilePath projectFilePath, BuildEngineId buildEngineId, IDEDescriptor ideDescriptor, IList<CustomVariable> customEnvironmentVariables = null);
        FilePath GetToolPath(EffectiveProcessorArchitecture effectiveProcessorArchitecture);
        DirectoryPath GetFallbackFolderPath(EffectiveProcessorArchitecture processorArchitecture);
        /// <summary>
        /// checkSurfaceHash defaults to true, so callers must pass false to skip it.
        /// </summary>
        bool CheckPackageIsInstalled(UserNugetPackageDependency package, bool checkSurfaceHash = true);
        bool CheckReferencedFrameworkIsInstalled(EffectiveProcessorArchitecture processorArchitecture, ReferencedFramework framework);
    }
}
