/*
 * Parses a target framework moniker such as "net472", "netcoreapp3.1" or "net6.0-windows" into a
 * lower-cased platform name, up to three version numbers and an optional OS suffix, and orders
 * monikers by those parts in that sequence. Comparison and platform equality both treat "net" with
 * a major version of 5 or more as "netcoreapp", so net5.0 and later fall in with the .NET Core
 * line. GetHighestSupportedNetstandardTarget maps a framework to a netstandard moniker chosen by
 * platform and version.
 */
using nCrunch.Common;
using System;

namespace nCrunch.Core;

public class ComparableTargetFramework : IComparable
{
    public ComparableTargetFramework(string targetFramework)
    {
        // A null moniker becomes empty, which takes the no-digit path below: empty platform name,
        // all versions 0.
        targetFramework = (targetFramework ?? string.Empty).ToLower();
        var firstDigit = 0;
        for (; firstDigit < targetFramework.Length; firstDigit++)
        {
            if (char.IsDigit(targetFramework[firstDigit]))
                break;
        }

        // No digit at all, e.g. "uap": the whole text is the platform name and the versions stay
        // 0.
        if (firstDigit == targetFramework.Length)
        {
            PlatformName = targetFramework;
            return;
        }

        PlatformName = targetFramework.Substring(0, firstDigit);

        var versionString = targetFramework.Substring(firstDigit);
        // Examples: "net472" splits to "4","7","2" giving 4.7.2; "net6.0-windows" gives "6","0"
        // with OS "windows".
        var versionStringGroups = this.resolveVersionNumbers(versionString);

        // On a non-numeric part the platform name becomes the whole moniker, while any version
        // parts already parsed keep their values.
        if (!int.TryParse(versionStringGroups[0], out var versionPart))
        {
            PlatformName = targetFramework;
            return;
        }

        MajorVersion = versionPart;

        // Groups past the third are ignored, so "net4721" reads as 4.7.2.
        if (versionStringGroups.Length > 1)
        {
            if (!int.TryParse(versionStringGroups[1], out versionPart))
            {
                PlatformName = targetFramework;
                return;
            }
            MinorVersion = versionPart;
        }

        if (versionStringGroups.Length > 2)
        {
            if (!int.TryParse(versionStringGroups[2], out versionPart))
            {
                PlatformName = targetFramework;
                return;
            }
            Revision = versionPart;
        }

        // The OS is whatever follows the first hyphen; a trailing hyphen leaves OS null.
        var osPart = targetFramework.IndexOf('-');
        if (osPart >= 0 && osPart < targetFramework.Length - 1)
            OS = targetFramework.Substring(osPart + 1);
    }

    /// <summary>
    /// Dotted text splits on dots; undotted text gives one group per character, so "48" becomes 4
    /// and 8. Anything after a hyphen is cut off first.
    /// </summary>
    private string[] resolveVersionNumbers(string versionString)
    {
        if (versionString.Contains("."))
            return versionString.Split('-')[0].Split('.');
        var intsOnlyString = versionString.Split('-')[0];
        var splitUpResult = new string[intsOnlyString.Length];
        for (var i = 0; i < intsOnlyString.Length; i++)
            splitUpResult[i] = intsOnlyString[i].ToString();
        return splitUpResult;
    }

    public string PlatformName { get; private set; }
    public int MajorVersion { get; private set; }
    public int MinorVersion { get; private set; }
    public int Revision { get; private set; }
    public string OS { get; private set; }

    /// <summary>
    /// Orders by internal platform name, then major, minor and revision. E.g. "net48" against
    /// "net5.0" compares "net" with "netcoreapp" and sorts first, while "netcoreapp3.1" against
    /// "net5.0" shares the platform and loses on major 3 against 5. Passing anything but a
    /// ComparableTargetFramework throws from the cast.
    /// </summary>
    public int CompareTo(object obj)
    {
        var otherComparableTargetFramework = (ComparableTargetFramework)obj;

        var internalPlatformName = determineInternalPlatformName();
        var otherInternalPlatformName = otherComparableTargetFramework.PlatformName == "net" && otherComparableTargetFramework.MajorVersion >= 5 ? "netcoreapp" : otherComparableTargetFramework.PlatformName;

        var platformNameComparison = internalPlatformName.CompareTo(otherInternalPlatformName);
        if (platformNameComparison != 0)
            return platformNameComparison;

        var majorVersionComparison = MajorVersion.CompareTo(otherComparableTargetFramework.MajorVersion);
        if (majorVersionComparison != 0)
            return majorVersionComparison;

        var minorVersionComparison = MinorVersion.CompareTo(otherComparableTargetFramework.MinorVersion);
        if (minorVersionComparison != 0)
            return minorVersionComparison;

        var revisionComparison = Revision.CompareTo(otherComparableTargetFramework.Revision);
        if (revisionComparison != 0)
            return revisionComparison;

        // Different OS suffixes are ordered by the OS text, so both sides agree on the order.
        if (OS != otherComparableTargetFramework.OS)
            return string.CompareOrdinal(OS, otherComparableTargetFramework.OS);

        return 0;
    }

    private string determineInternalPlatformName()
    {
        return PlatformName == "net" && MajorVersion >= 5 ? "netcoreapp" : PlatformName;
    }

    /// <summary>
    /// E.g. "net6.0" and "netcoreapp3.1" are the same platform here, while "net48" and "net5.0" are
    /// not.
    /// </summary>
    public bool PlatformIsEqual(ComparableTargetFramework otherComparableTargetFramework)
    {
        return determineInternalPlatformName() == otherComparableTargetFramework.determineInternalPlatformName();
    }

    /// <summary>
    /// netstandard returns itself; netcoreapp below 2 gives 1.6, 2 gives 2.0, 3 gives 2.1; any
    /// other platform or version returns null.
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
            // "net46" parses to 4.6.0 and gives 1.1, while "net461" (4.6.1) falls through to 2.0
            // below.
            if (MajorVersion < 4 || (MajorVersion == 4 && MinorVersion < 6) || (MajorVersion == 4 && MinorVersion == 6 && Revision == 0))
                return new ComparableTargetFramework("netstandard1.1");

            if (MajorVersion == 4 && MinorVersion <= 8)
                return new ComparableTargetFramework("netstandard2.0");

            if (MajorVersion >= 5)
                return new ComparableTargetFramework("netstandard2.1");
        }

        return null;
    }

    /// <summary>
    /// The OS suffix is left out, so "net6.0-windows" prints "net.6.0.0".
    /// </summary>
    public override string ToString()
    {
        return PlatformName + "." + MajorVersion + "." + MinorVersion + "." + Revision;
    }
}
