/*
 * Bundles one batch of marker deltas with changes to the marker set's test lookup by numeric id.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    [Serializable]
    public class CoverageMarkerDeltaSet
    {
        public CoverageMarkerDeltaSet(List<CoverageMarkerDelta> markerUpdates, Dictionary<uint, SimplifiedTest> newOrUpdatedTests, List<uint> removedTestNumericIds)
        {
            MarkerUpdates = markerUpdates;
            NewOrUpdatedTests = newOrUpdatedTests;
            RemovedTestNumericIds = removedTestNumericIds;
        }

        public List<CoverageMarkerDelta> MarkerUpdates { get; private set; }
        public List<uint> RemovedTestNumericIds { get; private set; }
        public Dictionary<uint, SimplifiedTest> NewOrUpdatedTests { get; private set; }

        /// <summary>
        /// Deltas run in list order and those with a negative LineIndex are skipped. Removals run
        /// before additions, so an id in both lists ends up present with its new test.
        /// </summary>
        public void ApplyUpdates(CoverageMarkerSet markerSet)
        {
            foreach (var update in MarkerUpdates)
            {
                if (update.LineIndex >= 0)
                {
                    update.ApplyToMarkers(markerSet);
                }
            }

            foreach (var removedTestNumericId in RemovedTestNumericIds)
            {
                markerSet.CoveringTestsByNumericId.Remove(removedTestNumericId);
            }

            foreach (var test in NewOrUpdatedTests)
            {
                markerSet.CoveringTestsByNumericId[test.Key] = test.Value;
            }
        }
    }
}
