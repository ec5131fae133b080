/*
 * Maps .NET Framework versions between the DotNetClassicFrameworkVersion enum and text through one
 * static table, and tests whether the running machine has a given version. Every lookup takes the
 * first row of _knownVersions whose Version or Text matches. A version missing from the table
 * therefore parses as Unknown, gives a null string and counts as not installed. The parser
 * rewrites its input into the table's dotted text form before the lookup.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using nCrunch.Compiler;

namespace nCrunch.Core
{
    /// <summary>
    /// Converts .NET Framework versions to and from their text forms ("v4.7.2", "4.7.2", "net472")
    /// and checks which versions this machine can run.
    /// </summary>
    public class FrameworkVersionResolver
    {
        private class KnownVersion
        {
            public DotNetClassicFrameworkVersion Version;
            public string Text;
            // The minimum "Release" value under NDP\v4\Full for 4.5 and later.
            public int Release;
        }

        /// <summary>
        /// Text values must stay in exactly the form the parser produces, with no trailing ".0"
        /// except in "2.0" and "4.0". Rows without Release keep 0, which sends the install check to
        /// the per-version Install key.
        /// </summary>
        private static readonly KnownVersion[] _knownVersions =
        {
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_2_0, Text = "2.0" },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_3_5, Text = "3.5" },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_0, Text = "4.0" },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_5, Text = "4.5", Release = 378389 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_5_1, Text = "4.5.1", Release = 378675 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_5_2, Text = "4.5.2", Release = 379893 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_6, Text = "4.6", Release = 393295 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_6_1, Text = "4.6.1", Release = 394254 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_6_2, Text = "4.6.2", Release = 394802 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_7, Text = "4.7", Release = 460798 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_7_1, Text = "4.7.1", Release = 461308 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_7_2, Text = "4.7.2", Release = 461808 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_8, Text = "4.8", Release = 528040 },
            new KnownVersion { Version = DotNetClassicFrameworkVersion.Framework_4_8_1, Text = "4.8.1", Release = 533320 }
        };

        /// <summary>
        /// "v4.7.2", or null for a version that is no .NET Framework version (Unknown, DotNetCore).
        /// </summary>
        public static string GetFrameworkVersionAsString(DotNetClassicFrameworkVersion frameworkVersion)
        {
            var known = _knownVersions.FirstOrDefault(v => v.Version == frameworkVersion);
            return known == null ? null : "v" + known.Text;
        }

        /// <summary>
        /// Reads a TargetFrameworkVersion ("v4.7.2") or TargetFramework ("net472") value; anything
        /// else gives Unknown.
        /// </summary>
        public static DotNetClassicFrameworkVersion GetClassicFrameworkVersionFromTargetFrameworkString(string targetFramework)
        {
            if (string.IsNullOrWhiteSpace(targetFramework))
                return DotNetClassicFrameworkVersion.Unknown;

            var text = targetFramework.Trim().ToLowerInvariant();
            // A dotless moniker gets a dot between each digit: "net472" becomes "472" and then
            // "4.7.2", and "net48" becomes "4.8". Monikers that contain a dot, such as "net6.0",
            // only lose a leading "v", so they find no row.
            if (text.StartsWith("net") && !text.Contains("."))
                text = string.Join(".", text.Substring(3).ToCharArray());
            else
                text = text.TrimStart('v');

            // "4.5.0" is written "4.5" in the table.
            if (text.EndsWith(".0") && text.Length > 3)
                text = text.Substring(0, text.Length - 2);

            // The length test above leaves three-character texts alone, so "4.0" and "2.0" keep
            // the form used in the table; comparison is exact.
            var known = _knownVersions.FirstOrDefault(v => v.Text == text);
            return known == null ? DotNetClassicFrameworkVersion.Unknown : known.Version;
        }

        public DotNetClassicFrameworkVersion ParseFrameworkVersion(string versionSpecifier)
        {
            return GetClassicFrameworkVersionFromTargetFrameworkString(versionSpecifier);
        }

        /// <summary>
        /// Under Mono a version is available when Mono carries its profile (the "4.7.2-api" folder
        /// beside its runtime libraries); on Windows the framework's setup keys in the registry
        /// decide.
        /// </summary>
        public bool CheckFrameworkIsInstalled(DotNetClassicFrameworkVersion frameworkVersion)
        {
            // Versions outside the table, such as Unknown, are reported as not installed without
            // touching the file system or registry.
            var known = _knownVersions.FirstOrDefault(v => v.Version == frameworkVersion);
            if (known == null)
                return false;

            if (Type.GetType("Mono.Runtime") != null)
            {
                // Goes two directory levels above the core library's location; for Framework_4_7_2
                // the folder looked for there is "4.7.2-api".
                var monoLibDirectory = Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location));
                return Directory.Exists(Path.Combine(monoLibDirectory, known.Text + "-api"));
            }

            try
            {
                // From 4.5 on, all versions share one key, and a higher Release means a later
                // version is present. A value of 528040 passes for 4.7.2, whose threshold is
                // 461808, but fails for 4.8.1 at 533320.
                if (known.Release > 0)
                    return readRegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release") >= known.Release;

                // Only 2.0, 3.5 and 4.0 reach this line: 4.0 uses "v4\Full", 3.5 uses "v3.5", and
                // the remaining case, 2.0, uses "v2.0.50727".
                var keyName = frameworkVersion == DotNetClassicFrameworkVersion.Framework_4_0 ? @"v4\Full" : frameworkVersion == DotNetClassicFrameworkVersion.Framework_3_5 ? "v3.5" : "v2.0.50727";
                return readRegistryValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\" + keyName, "Install") == 1;
            }
            catch (Exception)
            {
                // Any exception from the registry reads counts as not installed.
                return false;
            }
        }

        /// <summary>
        /// Reads HKLM through the 32-bit view and gives 0 when the key is missing or the value is
        /// absent or not an int. A missing Release therefore fails every threshold, and a missing
        /// Install is never 1.
        /// </summary>
        private static int readRegistryValue(string keyName, string valueName)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(keyName))
                return key?.GetValue(valueName) is int value ? value : 0;
        }
    }
}
