using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A NuGet package a project references, as found in its build. Exists tells whether the
    /// package was found unpacked in the NuGet package cache when it was looked up. Two
    /// dependencies are the same package when name and version match (ignoring case).
    /// </summary>
    [Serializable]
    public class UserNugetPackageDependency
    {
        private static readonly HashSet<DirectoryPath> _knownPackageCacheDirectories = new HashSet<DirectoryPath>();

        public UserNugetPackageDependency(string packageName, string packageVersion)
        {
            PackageName = packageName;
            PackageVersion = packageVersion;
        }

        public static UserNugetPackageDependency GetFromCache(string packageName, string packageVersion)
        {
            return GetFromCache(packageName, packageVersion, out _);
        }

        /// <summary>
        /// Looks the package up in the user's package cache (NUGET_PACKAGES, else
        /// ~/.nuget/packages), where it lies under its lower-case name and version.
        /// </summary>
        public static UserNugetPackageDependency GetFromCache(string packageName, string packageVersion, out DirectoryPath cachePath)
        {
            var cacheDirectory = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
            var packagesDirectory = string.IsNullOrEmpty(cacheDirectory)
                ? DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.UserProfile).GetDirectory(".nuget").GetDirectory("packages")
                : DirectoryPath.FromAbsolutePath(cacheDirectory);

            cachePath = getPackageDirectory(packagesDirectory, packageName, packageVersion);
            return new UserNugetPackageDependency(packageName, packageVersion) { Exists = cachePath.Exists() };
        }

        /// <summary>
        /// Also looks in the machine-wide cache, the .NET SDK's NuGetFallbackFolder beside dotnet.
        /// </summary>
        public static UserNugetPackageDependency GetFromCacheIncludingGlobalCache(string packageName, string packageVersion)
        {
            var dependency = GetFromCache(packageName, packageVersion);
            var dotNetDirectory = DotNetCoreSdkDirectory.GetDotNetExeDirectory();
            if (!dependency.Exists && dotNetDirectory != null)
                dependency.Exists = getPackageDirectory(dotNetDirectory.GetDirectory("sdk").GetDirectory("NuGetFallbackFolder"), packageName, packageVersion).Exists();

            return dependency;
        }

        /// <summary>
        /// Remembers a package folder a project's build restores into, so grid nodes can be told
        /// where the client's packages lie.
        /// </summary>
        public static void EnsureNugetPackageDirectoryIsRegistered(DirectoryPath packageDirectory)
        {
            lock (_knownPackageCacheDirectories)
                _knownPackageCacheDirectories.Add(packageDirectory);
        }

        public static DirectoryPath[] GetKnownPackageCacheDirectories()
        {
            lock (_knownPackageCacheDirectories)
                return _knownPackageCacheDirectories.ToArray();
        }

        private static DirectoryPath getPackageDirectory(DirectoryPath packagesDirectory, string packageName, string packageVersion)
        {
            return packagesDirectory.GetDirectory(packageName.ToLowerInvariant()).GetDirectory(packageVersion.ToLowerInvariant());
        }

        public string PackageName { get; private set; }

        public string PackageVersion { get; private set; }

        public bool Exists { get; private set; }

        public ulong SurfaceHash { get; set; }

        /// <summary>
        /// A reference without a name or version (e.g. a floating one left unresolved) cannot be
        /// restored.
        /// </summary>
        public bool IsAvailable()
        {
            return !string.IsNullOrEmpty(PackageName) && !string.IsNullOrEmpty(PackageVersion);
        }

        public override bool Equals(object obj)
        {
            var other = obj as UserNugetPackageDependency;
            return other != null && string.Equals(PackageName, other.PackageName, StringComparison.OrdinalIgnoreCase) && string.Equals(PackageVersion, other.PackageVersion, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(PackageName ?? string.Empty) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(PackageVersion ?? string.Empty);
        }

        public override string ToString()
        {
            return PackageName + " " + PackageVersion;
        }
    }
}
