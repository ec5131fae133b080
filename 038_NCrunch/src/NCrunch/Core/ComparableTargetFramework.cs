/*
 * Parses target framework monikers such as "net472", "netcoreapp3.1" or "net5.0-windows" into a
 * platform name, three version numbers and an optional OS. Instances can then be ordered, checked
 * for platform equality, and mapped to the highest netstandard version they support. For both
 * ordering and equality, "net" with major version 5 or above is treated as "netcoreapp".
 */
using System;

namespace nCrunch.Core
{
    public class ComparableTargetFramework : IComparable
    {
        public ComparableTargetFramework(string targetFramework)
        {
            // A null input becomes an empty string, which has no digits and so yields PlatformName
            // "" with version 0.0.0.
            targetFramework = (targetFramework ?? string.Empty).ToLower();

            var j = 0;
            // Finds the first digit; the text before it is the platform name, and the text from it
            // on is the version.
            for (; j < targetFramework.Length && !char.IsDigit(targetFramework[j]); j++)
            {
                // intentionally left blank
            }

            // With no digit at all, the whole lower-cased text is the name, the versions stay 0
            // and OS stays null.
            if (j == targetFramework.Length)
            {
                PlatformName = targetFramework;
                return;
            }

            PlatformName = targetFramework.Substring(0, j);
            // Example: "netcoreapp3.1" gives "netcoreapp" and the parts ["3","1"]; "net472" gives
            // "net" and ["4","7","2"].
            var versionStringSplit = resolveVersionNumbers(targetFramework.Substring(j));

            int valueOrZero;
            // On a parse failure the whole text becomes the name, but any version parts already
            // parsed stay set. For "net4x", MajorVersion stays 4.
            if (!int.TryParse(versionStringSplit[0], out valueOrZero))
            {
                PlatformName = targetFramework;
                return;
            }

            MajorVersion = valueOrZero;

            if (versionStringSplit.Length > 1)
            {
                if (!int.TryParse(versionStringSplit[1], out valueOrZero))
                {
                    PlatformName = targetFramework;
                    return;
                }
                MinorVersion = valueOrZero;
            }

            if (versionStringSplit.Length > 2)
            {
                if (!int.TryParse(versionStringSplit[2], out valueOrZero))
                {
                    PlatformName = targetFramework;
                    return;
                }
                Revision = valueOrZero;
            }

            // The OS is everything after the first '-' in the whole text, for example "windows"
            // from "net5.0-windows". A trailing '-' leaves OS null.
            var osStartPos = targetFramework.IndexOf('-');
            if (osStartPos >= 0 && osStartPos < targetFramework.Length - 1) {
                OS = targetFramework.Substring(osStartPos + 1);
            }
        }

        /// <summary>
        /// Anything from the first '-' on is dropped. The text always starts with a digit here, so
        /// the result has at least one element.
        /// </summary>
        private string[] resolveVersionNumbers(string versionString)
        {
            if (versionString.Contains("."))
            {
                var allparts = versionString.Split(new[] { '-' })[0].Split(new[] {'.'});
                return allparts;
            }
            var jointVersion = versionString.Split(new[] { '-' })[0];
            // Without dots, each character is its own version part: "472" becomes 4, 7 and 2, and
            // "46" becomes 4 and 6 with Revision 0.
            var splitVersion = new string[jointVersion.Length];
            for (var i = 0; i < jointVersion.Length; i++)
                splitVersion[i] = jointVersion[i].ToString();
            return splitVersion;
        }

        public string PlatformName { get; private set; }
        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }
        public int Revision { get; private set; }
        public string OS { get; private set; }

        #region IComparable Members

        /// <summary>
        /// Orders by the effective platform name using string.CompareTo, then by major, minor and
        /// revision, then by OS.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = (ComparableTargetFramework) obj;

            var internalPlatformName = determineInternalPlatformName();
            // Applies the same "net" 5+ to "netcoreapp" mapping as determineInternalPlatformName,
            // but to the other instance.
            var otherInternalPlatformName = other.PlatformName == "net" && other.MajorVersion >= 5 ? "netcoreapp" : other.PlatformName;

            var platformCompare = internalPlatformName.CompareTo(otherInternalPlatformName);
            if (platformCompare != 0)
                return platformCompare;

            var majorVersionCompare = MajorVersion.CompareTo(other.MajorVersion);
            if (majorVersionCompare != 0)
                return majorVersionCompare;

            var minorVersionCompare = MinorVersion.CompareTo(other.MinorVersion);
            if (minorVersionCompare != 0)
                return minorVersionCompare;

            var revisionCompare = Revision.CompareTo(other.Revision);
            if (revisionCompare != 0)
                return revisionCompare;

            // An OS difference is ordered by the OS text, so both sides agree on the order.
            if (OS != other.OS)
                return string.CompareOrdinal(OS, other.OS);

            return 0;
        }

        /// <summary>
        /// Maps "net5.0" and later to "netcoreapp", so "net5.0" sorts after "netcoreapp3.1" and
        /// counts as the same platform.
        /// </summary>
        private string determineInternalPlatformName()
        {
            if (PlatformName != "net" || MajorVersion < 5)
                return PlatformName;
            return "netcoreapp";
        }


        #endregion

        /// <summary>
        /// Compares effective names only, so "net6.0" and "netcoreapp2.1" are platform-equal while
        /// "net472" and "netcoreapp2.1" are not.
        /// </summary>
        public bool PlatformIsEqual(ComparableTargetFramework otherComparableTargetFramework)
        {
            return determineInternalPlatformName() == otherComparableTargetFramework.determineInternalPlatformName();
        }

        /// <summary>
        /// These checks use the raw PlatformName. So "net5.0" reaches the "net" branch and gets
        /// netstandard2.1, while "net4.9" falls through and returns null.
        /// </summary>
        public ComparableTargetFramework GetHighestSupportedNetstandardTarget()
        {
            if (PlatformName == "netstandard")
                return this;

            if (PlatformName == "netcoreapp")
            {
                if (MajorVersion < 2)
                    return new ComparableTargetFramework("netstandard1.6");
                if (MajorVersion == 2)
                    return new ComparableTargetFramework("netstandard2.0");
                if (MajorVersion == 3)
                    return new ComparableTargetFramework("netstandard2.1");
            }

            if (PlatformName == "net")
            {
                // net4.6.0 and below map to netstandard1.1; net4.6.1 up to 4.8.x map to
                // netstandard2.0.
                if (MajorVersion < 4 || (MajorVersion == 4 && MinorVersion < 6) || (MajorVersion == 4 && MinorVersion == 6 && Revision == 0))
                    return new ComparableTargetFramework("netstandard1.1");
                if (MajorVersion == 4 && MinorVersion <= 8)
                    return new ComparableTargetFramework("netstandard2.0");
                if (MajorVersion >= 5)
                    return new ComparableTargetFramework("netstandard2.1");
            }

            // Other platforms and versions not covered above, such as netcoreapp5, give null.
            return null;
        }

        public override string ToString()
        {
            return $"{PlatformName}.{MajorVersion}.{MinorVersion}.{Revision}";
        }
    }
}
