/*
 * Finds the dotnet host directory and lists the SDKs installed beneath it. The host directory
 * comes first from the DOTNET_MSBUILD_SDK_RESOLVER_CLI_DIR variable, then from the first PATH
 * entry holding the host, then from a dotnet folder under Program Files or /usr/share. The SDKs
 * are the subfolders of its sdk directory, each wrapped with a parsed DotNetCoreSdkVersion. The
 * PATH result and the SDK list are cached in static fields for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using nCrunch.Common;
using nCrunch.Common.IO;


namespace nCrunch.Compiler
{
    public class DotNetCoreSdkDirectory : IComparable<DotNetCoreSdkDirectory>, IComparable
    {
        [NotNull]
        public static string GetHighestDotNetSdkVersion()
        {
            // Orders by DotNetCoreSdkVersion comparison, so a release outranks a preview with the
            // same version numbers.
            return GetInstalledSdkDirectories().OrderByDescending(s => s.Version).First().Version.ToString();
        }
        
        [CanBeNull]
        public static DirectoryPath GetDotNetExeDirectory()
        {
            // Only a directory found on PATH is cached; the environment-variable and fallback
            // results are worked out again on each call.
            if (_dotNetExeDirectory != null)
                return _dotNetExeDirectory;

            var dotNetSdkDirPathFromEnvironment = System.Environment.GetEnvironmentVariable("DOTNET_MSBUILD_SDK_RESOLVER_CLI_DIR");

            if (!dotNetSdkDirPathFromEnvironment.IsEmptyOrNull() && FilePath.IsValidAbsolutePath(dotNetSdkDirPathFromEnvironment))
                return DirectoryPath.FromAbsolutePath(dotNetSdkDirPathFromEnvironment);

            // Each PATH entry is checked inside its own try, so an entry that throws is skipped
            // and the search continues.
            foreach (var item in System.Environment.GetEnvironmentVariable("PATH").Split(System.IO.Path.PathSeparator))
            {
                try
                {
                    if (FilePath.IsValidAbsolutePath(item))
                    {
                        var dirPath = DirectoryPath.FromAbsolutePath(item);
                        // On Unix the dotnet on the path is mostly a link into the installation
                        // folder, which is the one holding the SDKs.
                        if (dirPath.GetFile(DotNetExeFileName).Exists() && (DotNetExeFileName == "dotnet.exe" || dirPath.GetDirectory("sdk").Exists()))
                        {
                            _dotNetExeDirectory = dirPath;
                            return dirPath;
                        }
                    }
                } catch {}
            }

            // The fallback is used only when both the folder and the host file inside it exist.
            if (_fallbackDotNetInstallPath.Exists() && _fallbackDotNetInstallPath.GetFile(DotNetExeFileName).Exists())
                return _fallbackDotNetInstallPath;

            return null;
        }

        /// <summary>
        /// The dotnet host's file name: dotnet.exe on Windows, dotnet elsewhere.
        /// </summary>
        public static string DotNetExeFileName => System.IO.Path.DirectorySeparatorChar == '/' ? "dotnet" : "dotnet.exe";

        [NotNull]
        public static DirectoryPath GetDotNetSdksDirectory()
        {
            // When no host directory is found, the sdk folder is still sought under the fallback
            // install path.
            return (GetDotNetExeDirectory() ?? _fallbackDotNetInstallPath).GetDirectory("sdk");
        }
        
        [CanBeNull]
        public static IList<DotNetCoreSdkDirectory> GetInstalledSdkDirectories()
        {
            // A null result is not cached, so a later call looks for the sdk directory again.
            if (_sdkPaths != null)
                return _sdkPaths;
            
            var sdkDirectory = GetDotNetSdksDirectory();
            if (sdkDirectory == null || !sdkDirectory.Exists())
                return null;

            // Only subfolders whose names contain a dot are kept: a folder named 6.0.100 is kept,
            // while one with no dot in its name is skipped.
            _sdkPaths = sdkDirectory.GetDirectories().Where(s => s.GetName().Contains(".")).Select(d => new DotNetCoreSdkDirectory(d)).ToList();

            return _sdkPaths;
        }

        private static IList<DotNetCoreSdkDirectory> _sdkPaths = null;

        public DotNetCoreSdkDirectory([NotNull] DirectoryPath path)
        {
            Path = path;
            Version = new DotNetCoreSdkVersion(path.GetName());
        }

        [NotNull]
        public DirectoryPath Path { get; }
        
        [NotNull]
        public DotNetCoreSdkVersion Version { get; }

        public int CompareTo(DotNetCoreSdkDirectory other)
        {
            return Version.CompareTo(other.Version);
        }

        public int CompareTo(object obj)
        {
            var other = obj as DotNetCoreSdkDirectory;
            // Any object that is not an SDK directory, including null, sorts before this one.
            if (other == null)
                return 1;

            return CompareTo(other);
        }

        public override string ToString()
        {
            return Path.ToString();
        }

        private static DirectoryPath _dotNetExeDirectory = null;
        // Unix has no Program Files folder; dotnet is installed under /usr/share there.
        private static readonly DirectoryPath _fallbackDotNetInstallPath = (DirectoryPath.FromSpecialFolder(System.Environment.SpecialFolder.ProgramFiles) ?? DirectoryPath.FromAbsolutePath("/usr/share")).GetDirectory("dotnet");
    }
}
