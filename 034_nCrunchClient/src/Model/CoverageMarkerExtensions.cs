/*
 * Compares two coverage markers field by field to decide whether they would display the same.
 * IsEquivalentTo first handles null markers, then checks derived colors, timings, test counts, the
 * timing flag and the file path, and finally compares both test lists in order through a private
 * helper. LineNumber, CoveringExceptions, ToolTip and the color settings are not compared.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Model
{
    public static class CoverageMarkerExtensions
    {
        /// <summary>
        /// Two lists match only if they have the same length and the same element at every index
        /// under !=, so the same tests in a different order count as different.
        /// </summary>
        private static bool testCollectionsAreEquivalent(IList<UITest> first, IList<UITest> second)
        {
            if (second.Count != first.Count)
                return false;

            for (int i = 0; i < first.Count; i++)
                if (second[i] != first[i])
                    return false;

            return true;
        }

        public static bool IsEquivalentTo(this CoverageMarker first, CoverageMarker second)
        {
            // Two null markers are equivalent, while exactly one null marker is not.
            if (first == null && second == null)
                return true;

            if (first == null || second == null)
                return false;

            // Reading Color and SecondaryColor on both markers triggers their lazy calculation and
            // caching if that has not happened yet.
            if (first.Color != second.Color)
                return false;

            if (first.SecondaryColor != second.SecondaryColor)
                return false;

            if (first.TotalExecutionTimeInMilliseconds != second.TotalExecutionTimeInMilliseconds)
                return false;

            if (first.AverageExecutionTimeInMilliseconds != second.AverageExecutionTimeInMilliseconds)
                return false;

            if (first.MaxExecutionTimeInMilliseconds != second.MaxExecutionTimeInMilliseconds)
                return false;

            if (first.RelevantExecutionTimeInMilliseconds != second.RelevantExecutionTimeInMilliseconds)
                return false;

            if (first.NumberOfCurrentFailingTests != second.NumberOfCurrentFailingTests)
                return false;

            if (first.NumberOfCurrentPassingTests != second.NumberOfCurrentPassingTests)
                return false;

            if (first.NumberOfOutOfDateFailingTests != second.NumberOfOutOfDateFailingTests)
                return false;

            if (first.NumberOfOutOfDatePassingTests != second.NumberOfOutOfDatePassingTests)
                return false;

            if (first.IncludeExecutionTimes != second.IncludeExecutionTimes)
                return false;

            if (second.DocumentFilePath != first.DocumentFilePath)
                return false;

            if (!testCollectionsAreEquivalent(first.CoveringTests, second.CoveringTests))
                return false;

            // Entering lists are compared even though GetRelevantTests uses them only when they
            // are non-empty.
            if (!testCollectionsAreEquivalent(first.EnteringTests, second.EnteringTests))
                return false;

            return true;
        }

    }
}
