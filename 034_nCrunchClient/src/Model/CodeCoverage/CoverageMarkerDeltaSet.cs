/*
 * Bundles one round of coverage changes, made up of line deltas plus test additions and removals,
 * and applies them to a CoverageMarkerSet in a single call.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.Client.Model.CodeCoverage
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

        public void ApplyUpdates(CoverageMarkerSet markerSet)
        {
            foreach (var markerUpdate in MarkerUpdates)
            {
                // Deltas with a negative index are skipped; for example, a replacement marker with
                // LineNumber 0 gives index -1 and never reaches ApplyToMarkers.
                if (markerUpdate.LineIndex < 0)
                    continue;
                
                markerUpdate.ApplyToMarkers(markerSet);
            }

            // Removals run before additions, so an id present in both lists ends up holding the
            // new test; the indexer overwrites existing keys instead of throwing on duplicates.
            foreach (var removedTestNumericId in RemovedTestNumericIds)
                markerSet.CoveringTestsByNumericId.Remove(removedTestNumericId);

            foreach (var newTest in NewOrUpdatedTests)
                markerSet.CoveringTestsByNumericId[newTest.Key] = newTest.Value;
        }
    }
}
