/*
 * Decides, for one test data update event, whether a code member's coverage needs to be refreshed.
 * It uses two sets of tests: those that cover the member's document, taken from a map keyed by
 * file path, and those that cover the member itself, taken from the coverage database. Updated
 * tests are matched against both sets, new tests only against member coverage, and removed tests
 * only against document coverage.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model
{
    internal class TestUpdateEventCoverageUpdateFilter : ICoverageUpdateFilter
    {
        private readonly Dictionary<FilePath, HashSet<ModelTest>> _coveringTestsByDocumentFilePath;
        private readonly TestDataUpdatedEvent _updateEvent;
        private readonly CoverageDatabase _coverageDatabase;

        public TestUpdateEventCoverageUpdateFilter(Dictionary<FilePath, HashSet<ModelTest>> coveringTestsByDocumentFilePath, TestDataUpdatedEvent updateEvent, CoverageDatabase coverageDatabase)
        {
            _coverageDatabase = coverageDatabase;
            _coveringTestsByDocumentFilePath = coveringTestsByDocumentFilePath;
            _updateEvent = updateEvent;
        }

        public bool FilterCodeMemberForCoverageUpdate(ModelCodeMember codeMember)
        {
            var testsCoveredByDocument = _coveringTestsByDocumentFilePath.TryGet(codeMember.FilePath);

            // A member whose file has no entry in the map is always refreshed.
            if (testsCoveredByDocument == null)
            {
                return true;
            }

            var testsCoveredByCodeMember = _coverageDatabase.GetTestsCoveringCodeMember(codeMember);

            // An updated test matters if it covers either the document or this member.
            foreach (var updatedTest in _updateEvent.UpdatedTests)
            {
                if (testsCoveredByDocument.Contains(updatedTest) || testsCoveredByCodeMember.Contains(updatedTest))
                {
                    return true;
                }
            }

            // New tests are checked only against member coverage.
            foreach (var newTest in _updateEvent.NewTests)
            {
                if (testsCoveredByCodeMember.Contains(newTest))
                {
                    return true;
                }
            }

            // Removed tests are checked only against the document map.
            foreach (var removedTest in _updateEvent.RemovedTests)
            {
                if (testsCoveredByDocument.Contains(removedTest))
                {
                    return true;
                }
            }

            // No changed test touches this member or its document, so its coverage is left as is.
            return false;
        }
    }
}
