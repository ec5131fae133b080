/*
 * Parses, compares and matches .NET SDK version strings. Numeric components are taken from the
 * text before a '-'; any '-' marks the version as a preview, and a component that is not an
 * integer counts as 0 and marks the version malformed. Ordering pads missing components with zeros
 * and ranks a preview below the release with the same numbers. Equality, used by CheckIsInstalled,
 * requires identical strings, so 6.0 and 6.0.0 compare as 0 yet are not equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using nCrunch.Common;
using nCrunch.Common.IO;


namespace nCrunch.Compiler
{
    [Serializable]
    public class DotNetCoreSdkVersion : IComparable<DotNetCoreSdkVersion>, IComparable
    {
        public const string SdkDirectorySpecifierEnvironmentVariable = "DOTNET_MSBUILD_SDK_RESOLVER_SDKS_DIR";
        public const string SdkVersionSpecifierEnvironmentVariable = "DOTNET_MSBUILD_SDK_RESOLVER_SDKS_VER";

        private readonly int[] _versions;

        [CanBeNull]
        public static DotNetCoreSdkVersion IdentifyDotNetCoreSdkVersionUsingImportFilePaths([NotNull] IList<string> importDependencies)
        {
            var dotNetSdkDirPath = DotNetCoreSdkDirectory.GetDotNetExeDirectory();
            if (dotNetSdkDirPath == null)
                return null;

            foreach (var package in importDependencies)
            {
                // Only imports under the dotnet host directory count. With the directory
                // C:\dotnet, the import C:\dotnet\sdk\6.0.100\Sdks\x leaves \sdk\6.0.100\Sdks\x,
                // which splits into an empty first part, sdk and 6.0.100.
                if (!package.StartsWith(dotNetSdkDirPath.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                var packageInDotNet = package.Substring(dotNetSdkDirPath.AbsolutePath.Length);
                var packageInDotNetComponents = packageInDotNet.Split('\\');

                if (packageInDotNetComponents.Length < 3)
                    continue;

                if (!packageInDotNetComponents[1].CompareCaseInsensitive("sdk"))
                    continue;

                var version = new DotNetCoreSdkVersion(packageInDotNetComponents[2]);
                // A malformed candidate does not end the search; later imports are still tried.
                if (!version.IsMalformed)
                    return version;
            }

            return null;
        }

        public DotNetCoreSdkVersion([NotNull] string versionString)
        {
            string versionCalc = versionString;
            if (versionCalc.Contains('-'))
            {
                versionCalc = versionCalc.GetAllTextBeforeSubstring("-");
                IsPreviewSdk = true;
            }

            // For 6.0.100-preview.1, the numeric part 6.0.100 becomes [6, 0, 100], IsPreviewSdk is
            // set, and the full string is kept in VersionString.
            _versions = versionCalc.Split('.').Select(v => safeParseVersionNumber(v)).ToArray();
            VersionString = versionString;
        }

        private int safeParseVersionNumber(string str)
        {
            int result = 0;

            if (!int.TryParse(str, out result))
                IsMalformed = true;

            return result;
        }

        [NotNull]
        public string VersionString { get; }
        
        public bool IsPreviewSdk { get; }
        public bool IsMalformed { get; private set; }

        public int GetMajorVersion()
        {
            return _versions[0];
        }

        public bool CheckIsInstalled()
        {
            // Matches by exact version string through the == operator, not by CompareTo.
            return DotNetCoreSdkDirectory.GetInstalledSdkDirectories().Any(d => d.Version == this);
        }

        [CanBeNull]
        public DotNetCoreSdkVersion GetClosestMatchingSdkVersion([NotNull] IList<DotNetCoreSdkVersion> availableVersions)
        {
            // Previews are dropped unless this version is itself a preview. The result is the
            // lowest version at or above this one, else the highest below it, else null when the
            // filtered list is empty. For example, 6.0.200 against 6.0.100, 6.0.300 and 7.0.100
            // picks 6.0.300, while 8.0.100 picks 7.0.100.
            var versionOrder = availableVersions.Where(v => IsPreviewSdk || !v.IsPreviewSdk).OrderBy(v => v).ToArray();

            foreach (var v in versionOrder)
            {
                if (CompareTo(v) <= 0)
                    return v;
            }

            foreach (var v in versionOrder.Reverse())
            {
                if (CompareTo(v) > 0)
                    return v;
            }

            return null;
        }

        public int CompareTo(DotNetCoreSdkVersion other)
        {
            // The shorter component list is padded with zeros, so 6.0 and 6.0.0 compare equal.
            for (int i = 0; i < Math.Max(_versions.Length, other._versions.Length); i++)
            {
                int thisVersion = i < _versions.Length ? _versions[i] : 0;
                int otherVersion = i < other._versions.Length ? other._versions[i] : 0;

                var comparisonResult = thisVersion.CompareTo(otherVersion);
                if (comparisonResult != 0)
                    return comparisonResult;
            }

            // Equal numbers with only one side a preview: the preview sorts lower, e.g.
            // 6.0.100-rc.1 is below 6.0.100.
            if (IsPreviewSdk != other.IsPreviewSdk)
                return IsPreviewSdk ? -1 : 1;

            if (!IsPreviewSdk)
                return 0;

            // The prerelease parts after the first '-' are split on dots and compared pairwise. If
            // all shared parts are equal, the shorter list sorts first.
            var myPrereleaseIdentifiers = VersionString.Substring(VersionString.IndexOf('-') + 1).Split('.');
            var otherPrereleaseIdentifiers = other.VersionString.Substring(other.VersionString.IndexOf('-') + 1).Split('.');

            for (int i = 0; i < Math.Min(myPrereleaseIdentifiers.Length, otherPrereleaseIdentifiers.Length); i++)
            {
                var comparisonResult = comparePrereleaseIdentifier(myPrereleaseIdentifiers[i], otherPrereleaseIdentifiers[i]);
                if (comparisonResult != 0)
                    return comparisonResult;
            }

            return myPrereleaseIdentifiers.Length.CompareTo(otherPrereleaseIdentifiers.Length);
        }

        private static int comparePrereleaseIdentifier(string first, string second)
        {
            bool firstIsNumeric = int.TryParse(first, out int firstInteger);
            bool secondIsNumeric = int.TryParse(second, out int secondInteger);

            if (firstIsNumeric && secondIsNumeric)
                return firstInteger.CompareTo(secondInteger);

            // Numeric identifiers compare as integers, so preview.2 sorts before preview.10. They
            // also sort before text identifiers, and text identifiers are compared ordinally.
            if (firstIsNumeric != secondIsNumeric)
                return firstIsNumeric ? -1 : 1;

            return StringComparer.Ordinal.Compare(first, second);
        }

        public int CompareTo(object obj)
        {
            var other = obj as DotNetCoreSdkVersion;
            // Null or a different type sorts before this version.
            if (other == null)
                return 1;

            return CompareTo(other);
        }

        public static bool operator ==(DotNetCoreSdkVersion objectA, DotNetCoreSdkVersion objectB)
        {
            if (objectA is null)
                return objectB is null;
            if (objectB is null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(DotNetCoreSdkVersion objectA, DotNetCoreSdkVersion objectB)
        {
            return !(objectA == objectB);
        }

        public override bool Equals(object obj)
        {
            var other = obj as DotNetCoreSdkVersion;
            if (other == null)
                return false;
            
            // Equality is by exact string, which keeps it consistent with GetHashCode but not with
            // CompareTo.
            return other.VersionString == VersionString;
        }

        public override int GetHashCode()
        {
            return VersionString.GetHashCode();
        }

        public override string ToString()
        {
            return VersionString;
        }
    }
}
