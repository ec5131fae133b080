/*
 * Decides whether a file path is an SDK reference by matching it, ignoring case, against folder
 * prefixes taken from environment variables. It also converts paths between absolute and relative
 * forms: both directions split on either separator and work element by element. Relative
 * conversion finds the shared leading elements, then climbs out of the base and descends into the
 * target. Absolute conversion replays the relative segments onto the base's segments. If
 * NCRUNCH_NDK is unset or empty, the static constructor throws, so the first use of any member
 * fails with a TypeInitializationException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Common
{
    /// <summary>
    /// The folder prefixes are read once from environment variables; framework and system folders
    /// get exactly one trailing separator so prefix matches stop at a folder boundary.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// ndkLocation is always non-empty after static initialisation; the other two stay null
        /// when their variables are unset or empty.
        /// </summary>
        private static readonly string ndkLocation;
        private static readonly string dotNetFrameworkLocation;
        private static readonly string systemDirectoryLocation;

        static PathHelper()
        {
            ndkLocation = Environment.GetEnvironmentVariable("NCRUNCH_NDK");
            if (ndkLocation.IsEmptyOrNull())
                throw new Exception("The NCRUNCH_NDK environment variable must be set in order to build this assembly");
            var dotNetFrameworkPath = Environment.GetEnvironmentVariable("NCRUNCH_DOTNET_FRAMEWORK");
            if (!dotNetFrameworkPath.IsEmptyOrNull())
                dotNetFrameworkLocation = DiskPath.Combine(dotNetFrameworkPath, string.Empty);

            var systemDirectoryPath = Environment.GetEnvironmentVariable("NCRUNCH_SYSTEM_DIRECTORY");
            if (!systemDirectoryPath.IsEmptyOrNull())
                systemDirectoryLocation = DiskPath.Combine(systemDirectoryPath, string.Empty);
        }

        public static bool IsSDKReference(string filePath)
        {
            // The prefixes are checked in order (NDK, framework, system folder), and the first
            // match wins.
            if (filePath.StartsWith(ndkLocation, StringComparison.InvariantCultureIgnoreCase))
                return true;

            if (dotNetFrameworkLocation != null && filePath.StartsWith(dotNetFrameworkLocation, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // When the system folder is known, its prefix test decides the result directly.
            if (systemDirectoryLocation != null)
                return filePath.StartsWith(systemDirectoryLocation, StringComparison.InvariantCultureIgnoreCase);

            return false;
        }

        /// <summary>
        /// Paths are split on either separator. With no common first element, such as another
        /// drive, the input comes back unchanged. Example: C:\a\b\f.txt relative to C:\a\c gives
        /// ..\b\f.txt.
        /// </summary>
        public static string MakeAbsolutePathRelative(string absolutePathToMakeRelative, string relativeToAbsoluteDir)
        {
            // The separator for the output is taken from the path being converted, not from the
            // base directory.
            var separator = DiskPath.GetSeparator(absolutePathToMakeRelative);
            var absolutePathElements = absolutePathToMakeRelative.Split('\\', '/');
            var relativeToAbsolutePathElements = relativeToAbsoluteDir.Split('\\', '/');
            // The result is the index of the last leading element both paths share, or -1. For the
            // summary's example, [C:,a,b,f.txt] against [C:,a,c] gives 1.
            var indexOfRelativeRoot = FindIndexOfFirstDifferentElement(absolutePathElements, relativeToAbsolutePathElements);
            if (indexOfRelativeRoot < 0)
                return absolutePathToMakeRelative;

            var relativePath = new StringBuilder();
            // Adds one ".." for each base element past the shared root; in the example, only "c"
            // at index 2 needs one.
            for (int i = indexOfRelativeRoot + 1; i < relativeToAbsolutePathElements.Length; i++)
                relativePath.Append("..").Append(separator);

            // The remaining target elements are joined with the separator, and none is added after
            // the last one.
            for (int i = indexOfRelativeRoot+1; i < absolutePathElements.Length; i++)
            {
                relativePath.Append(absolutePathElements[i]);
                if (i < absolutePathElements.Length - 1)
                    relativePath.Append(separator);
            }

            return relativePath.ToString();
        }

        private static int FindIndexOfFirstDifferentElement(string[] matchedAgainstAbsolutePathElements, string[] absoluteMatchingPathElements)
        {
            var limit = Math.Min(matchedAgainstAbsolutePathElements.Length, absoluteMatchingPathElements.Length);
            var lastMatchingElement = -1;
            // The loop stops at the first mismatch, so equal elements after it don't count. It
            // never reads past the shorter array.
            for (int i = 0; i < limit; i++)
            {
                if (!matchedAgainstAbsolutePathElements[i].CompareCaseInsensitive(absoluteMatchingPathElements[i]))
                    break;

                lastMatchingElement = i;
            }

            return lastMatchingElement;
        }

        /// <summary>
        /// Starts from the base directory's segments and applies each relative segment in turn.
        /// Example: "..\b\f.txt" against "C:\a\c" goes from [C:,a,c] to [C:,a], then to
        /// [C:,a,b,f.txt].
        /// </summary>
        public static string MakeRelativePathAbsolute(string relativePath, string relativeToAbsoluteDir)
        {
            var segments = relativePath.Split('\\', '/');
            var expandedPathSegments = new List<string>(relativeToAbsoluteDir.Split('\\', '/'));
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                // A ".." when the list is already empty makes RemoveAt throw
                // ArgumentOutOfRangeException. Any segment other than "..", including "." or an
                // empty one, is appended as it stands.
                if (segment == "..")
                    expandedPathSegments.RemoveAt(expandedPathSegments.Count - 1);
                else
                    expandedPathSegments.Add(segment);
            }

            // The segments are joined with the separator found in the base directory.
            return expandedPathSegments.JoinAsStrings(DiskPath.GetSeparator(relativeToAbsoluteDir).ToString());
        }
    }
}
