/*
 * Finds the dotnet executable for a processor architecture and answers questions about the SDK
 * install: it restores a project's packages through MSBuild, checks whether a NuGet package or a
 * shared framework is present, and locates the SDK's NuGet fallback folder. Resolved executable
 * paths are cached per architecture in a static array that all instances share. GetToolPath fills
 * that array lazily under a lock. On systems with '/' as the separator, one dotnet directory
 * serves every architecture; elsewhere the dotnet folder under the matching Program Files
 * directory is used.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class DotNetCoreSdk : IDotNetCoreSdk
    {
        /// <summary>
        /// Indexed by the architecture's int value, which must lie in 0 to 2. A null slot means
        /// that architecture has not been resolved yet.
        /// </summary>
        private static readonly FilePath[] _toolPath = new FilePath[3];
        private static readonly object _lockHandle = new object();

        /// <summary>
        /// Returns a failed result naming the build engine when no MSBuild is found. Otherwise it
        /// runs the Restore target on the quoted project path, using the project's directory as the
        /// working directory.
        /// </summary>
        public MSBuildInvocationResult RestorePackages(FilePath projectFilePath, BuildEngineId buildEngineId, IDEDescriptor ideDescriptor, IList<CustomVariable> customEnvironmentVariables = null)
        {
            var command = new MSBuildCommandTool();
            command.Initialise(buildEngineId, ideDescriptor);
            if (!command.IsAvailable)
                return new MSBuildInvocationResult { Failed = true, Message = buildEngineId.GetName() + " is not available" };

            var commandLine = "/t:Restore \"" + projectFilePath.AbsolutePath + "\"";
            return command.Invoke(projectFilePath.Directory, commandLine, customEnvironmentVariables);
        }

        public FilePath GetToolPath(EffectiveProcessorArchitecture effectiveProcessorArchitecture)
        {
            lock (_lockHandle)
            {
                // Resolving and reading happen under one lock, so concurrent callers resolve each
                // slot only once. A failed resolution throws and leaves the slot null, so the next
                // call tries again.
                ensureToolIsResolved(effectiveProcessorArchitecture);
                return _toolPath[(int)effectiveProcessorArchitecture];
            }
        }

        private void ensureToolIsResolved(EffectiveProcessorArchitecture processorArchitecture)
        {
            if (_toolPath[(int)processorArchitecture] != null)
                return;

            var dotNetCorePath = this.getDotnetDirectory(processorArchitecture).GetFile(DotNetCoreSdkDirectory.DotNetExeFileName);
            if (!dotNetCorePath.Exists())
                throw new Exception("dotnet.exe was not found at '" + dotNetCorePath + "'");

            _toolPath[(int)processorArchitecture] = dotNetCorePath;
        }

        private DirectoryPath getDotnetDirectory(EffectiveProcessorArchitecture processorArchitecture)
        {
            // Unix has no Program Files folders: one dotnet, found on the path or at its usual
            // place, serves every architecture.
            if (System.IO.Path.DirectorySeparatorChar == '/')
                return DotNetCoreSdkDirectory.GetDotNetExeDirectory() ?? throw new Exception("Unable to find an installation of .NET Core on the path or in /usr/share/dotnet");

            var dotNetCoreFolder = DirectoryPath.FromAbsolutePath(getProgramFilesPath(processorArchitecture)).GetDirectory("dotnet");
            if (!dotNetCoreFolder.Exists())
                throw new Exception("Unable to find an installation of .NET Core at the expected install path of '" + dotNetCoreFolder + "'");
            return dotNetCoreFolder;
        }

        private static string getProgramFilesPath(EffectiveProcessorArchitecture effectiveProcessorArchitecture)
        {
            return effectiveProcessorArchitecture switch
            {
                EffectiveProcessorArchitecture.X86 => ProgramFilesResolver.GetX86ProgramFiles(),
                _ => ProgramFilesResolver.GetX64ProgramFiles()
            };
        }

        public bool CheckPackageIsInstalled(UserNugetPackageDependency package, bool checkSurfaceHash)
        {
            var effectiveDependency = UserNugetPackageDependency.GetFromCacheIncludingGlobalCache(package.PackageName, package.PackageVersion);
            return effectiveDependency.Exists && (!checkSurfaceHash || effectiveDependency.SurfaceHash == package.SurfaceHash);
        }

        public bool CheckReferencedFrameworkIsInstalled(EffectiveProcessorArchitecture processorArchitecture, ReferencedFramework framework)
        {
            // Only Microsoft.NETCore.App versions starting with 7.0. are checked on disk; every
            // other framework or version is reported as installed.
            if (framework.Name != "Microsoft.NETCore.App" || !framework.Version.StartsWith("7.0."))
                return true;
            
            var dotNetCoreFolder = getDotnetDirectory(processorArchitecture);
            // For example, framework version 7.0.5 on Windows x64 checks <x64 Program
            // Files>\dotnet\shared\Microsoft.NETCore.App\7.0.5.
            var runtimePackageFolder = dotNetCoreFolder.GetDirectory(@"shared\" + framework.Name + @"\" + framework.Version);
            return runtimePackageFolder.Exists();
        }

        public DirectoryPath GetFallbackFolderPath(EffectiveProcessorArchitecture processorArchitecture)
        {
            // Goes through GetToolPath, so it resolves and caches the executable first and throws
            // if dotnet is missing. The fallback folder's own existence is not checked.
            return GetToolPath(processorArchitecture).Directory.GetDirectory(@"sdk\NuGetFallbackFolder");
        }
    }
}
