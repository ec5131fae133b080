/*
 * Finds and runs the .NET Core and MSBuild tooling for a project. The dotnet executable is looked
 * up once under the 64-bit Program Files folder and kept in a static field shared by every
 * instance, guarded by a lock. GetFallbackFolderPath builds on that lookup, so it throws whenever
 * GetToolPath does. Restore reports only a timeout as failure text.
 */
using System;
using System.Diagnostics;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.PlatformTypes
{
    public class DotNetCoreSdk : IDotNetCoreSdk
    {
        /// <summary>
        /// Stays null until a lookup succeeds; a failed lookup throws before assigning, so the next
        /// call searches again.
        /// </summary>
        private static FilePath cachedToolPath;
        private static readonly object cachedToolPathLock = new object();

        public string TryRestoreReturningFailure(FilePath projectFilePath, VisualStudioVersion vsVersion)
        {
            // Returns null, which callers read as no failure, when the requested Visual Studio
            // installation cannot be found.
            var vsInstallPath = new VsInstallationFinder().GetVSInstallPath(vsVersion);
            if (vsInstallPath == null)
                return null;

            // The enum's numeric value becomes the version folder name in the MSBuild path.
            var msBuildPath = vsInstallPath.GetFile("MSBuild\\" + (int)vsVersion + "\\Bin\\MSBuild.exe", false);
            var arguments = "restore \"" + projectFilePath.AbsolutePath + "\" /p:RestorePackagesPath=NUGET_PACKAGE_CACHE";

            var localRestoreProcess = new Process
            {
                StartInfo = new ProcessStartInfo(msBuildPath.AbsolutePath, arguments)
                {
                    WorkingDirectory = projectFilePath.Directory.AbsolutePath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                },
                EnableRaisingEvents = true
            };

            localRestoreProcess.Start();

            // Waits at most 40000 ms; a process that finishes within that time counts as success.
            if (!localRestoreProcess.WaitForExit(40000))
                return $"Attempted to run restore '{msBuildPath.AbsolutePath}' but it did not complete in 40 seconds: {arguments}";

            return null;
        }

        public FilePath GetToolPath()
        {
            // Stops concurrent callers from racing to fill the shared static cache.
            lock (cachedToolPathLock)
            {
                EnsureCachedToolPathIsCalculated();
                return cachedToolPath;
            }
        }

        private static void EnsureCachedToolPathIsCalculated()
        {
            if (cachedToolPath != null)
                return;

            var x64ProgramFilesPath = ProgramFilesResolver.GetX64ProgramFiles();
            var expectedToolPath = DirectoryPath.FromAbsolutePath(x64ProgramFilesPath)
                .GetDirectory("dotnet");

            if (!expectedToolPath.Exists())
                throw new Exception("Unable to resolve .NET Core installation directory " + expectedToolPath + ".");

            var toolExecutable = expectedToolPath.GetFile("dotnet.exe", false);

            if (!toolExecutable.Exists())
                throw new Exception("Unable to resolve .NET Core tool path " + toolExecutable + ".");

            cachedToolPath = toolExecutable;
        }

        public bool CheckPackageIsInstalled(UserNugetPackageDependency package)
        {
            var cachedPackage = UserNugetPackageDependency.GetFromCache(package.PackageName, package.PackageVersion);
            // Counts as installed only when the cached copy exists and its SurfaceHash equals the
            // requested one, so a package with a changed hash is treated as missing.
            return cachedPackage.Exists && cachedPackage.SurfaceHash == package.SurfaceHash;
        }

        public DirectoryPath GetFallbackFolderPath()
        {
            return GetToolPath().Directory.GetDirectory("sdk");
        }
    }
}
