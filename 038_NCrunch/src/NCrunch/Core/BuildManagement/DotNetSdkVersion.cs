/*
 * Holds a .NET SDK version parsed from a dotted string, together with a directory derived from
 * that string, and orders versions numerically. The constructor splits the string on dots into
 * three or four integer parts and builds Path from the given path. CompareTo compares major,
 * minor, build and then revision, so 2.1.10 sorts after 2.1.9, unlike a string sort. Parse is a
 * static wrapper over the constructor.
 */
using nCrunch.Common.IO;
using System;

namespace nCrunch.Core.BuildManagement
{
    public class DotNetSdkVersion : IComparable<DotNetSdkVersion>
    {
        private readonly string _versionString;
        private int _major;
        private int _minor;
        private int _build;
        private int _revision;
        private DirectoryPath _path;

        public DotNetSdkVersion(string versionString, string path)
        {
            _versionString = versionString;

            // Fewer than three tokens throw when indexed, and a non-numeric token throws from
            // Convert.ToInt32. A three-part version leaves Revision at zero.
            var versionTokens = FullVersion.Split('.');

            Major = Convert.ToInt32(versionTokens[0]);
            Minor = Convert.ToInt32(versionTokens[1]);
            Build = Convert.ToInt32(versionTokens[2]);

            if (versionTokens.Length == 4)
                Revision = Convert.ToInt32(versionTokens[3]);

            // Path is the given path's GetDirectory for the full version string, not the given
            // path itself.
            Path = DirectoryPath.FromAbsoluteOrRelativePath(path).GetDirectory(FullVersion);
        }

        public string FullVersion { get => _versionString; }

        public int Major { get => _major; set => _major = value; }

        public int Minor { get => _minor; set => _minor = value; }

        public int Build { get => _build; set => _build = value; }

        public int Revision { get => _revision; set => _revision = value; }

        public DirectoryPath Path { get => _path; set => _path = value; }

        /// <summary>
        /// Assumes other is not null. Equal parts fall through to the next level, so 6.0.100
        /// against 6.0.200 is decided by Build.
        /// </summary>
        public int CompareTo(DotNetSdkVersion other)
        {
            //Sort by major version number first
            if (Major != other.Major)
                return Major.CompareTo(other.Major);

            //Minor version number is second
            if (Minor != other.Minor)
                return Minor.CompareTo(other.Minor);

            //Build version number is third
            if (Build != other.Build)
                return Build.CompareTo(other.Build);

            //Revision version number is fourth
            return Revision.CompareTo(other.Revision);
        }

        public static DotNetSdkVersion Parse(string versionString, string path)
        {
            return new DotNetSdkVersion(versionString, path);
        }
    }
}
