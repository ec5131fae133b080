/*
 * Keeps the code coverage markers shown in open editor windows in step with the model by reacting
 * to engine, editor, build and test events published on the EventRouter. Only files in `_tracked`,
 * the set of open editor documents, are processed. For each such file the coverage of all its code
 * members is merged. A full marker set is then built and cached, or, when a cached set of the same
 * length exists, only per-line deltas against it are published. `_cachedCoverage` and
 * `_cachedCoveringTests` hold what was last sent per file, so later refreshes can skip unaffected
 * files and send only changes. The optional test filter in `_testsToTarget` is passed to every
 * `MarkerFactory` built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class CoverageWatcher
    {
        /// <summary>
        /// Files currently open in an editor window; refreshes for any other file are skipped.
        /// </summary>
        private readonly HashSet<FilePath> _tracked = new HashSet<FilePath>();
        /// <summary>
        /// Marker set last published per file; the delta path compares new coverage against it line
        /// by line.
        /// </summary>
        private readonly Dictionary<FilePath, CoverageMarkerSet> _cachedCoverage = new Dictionary<FilePath, CoverageMarkerSet>();
        /// <summary>
        /// Tests that covered each file at its last publish; test updates use it to decide which
        /// files need a refresh.
        /// </summary>
        private readonly Dictionary<FilePath, HashSet<ModelTest>> _cachedCoveringTests = new Dictionary<FilePath, HashSet<ModelTest>>();
        private readonly IModelDataStore _model;
        /// <summary>
        /// A null value means no filter is active.
        /// </summary>
        private HashSet<TestName> _testsToTarget;
        /// <summary>
        /// Starts false, so until `EngineEnabledEvent` arrives every refresh publishes an empty
        /// marker set.
        /// </summary>
        private bool _engineRunning;

        public CoverageWatcher()
        {
            _model = ServiceLocator.Get<IModelDataStore>();

            EventRouter.SubscribeTo<EngineEnabledEvent>(OnEvent);
            EventRouter.SubscribeTo<SystemDisabledEvent>(OnEvent);
            EventRouter.SubscribeTo<DteEditorWindowOpenedEvent>(OnEvent);
            EventRouter.SubscribeTo<DteEditorWindowClosedEvent>(OnEvent);
            EventRouter.SubscribeTo<DteProjectItemUpdatedEvent>(OnEvent);
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(OnEvent);
            EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(OnEvent);
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(OnEvent);
            EventRouter.SubscribeTo<EngineModeSwitchCompletedEvent>(OnEvent);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(OnEvent, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<TestLocationsChangedEvent>(OnEvent);
        }

        private void OnEvent(DteProjectItemUpdatedEvent e)
        {
            // Without a line map the cached markers can't be realigned, so they are dropped, and
            // the next refresh rebuilds the file in full.
            if (e.LineMapFromPreviousContent == null)
            {
                _cachedCoverage.Remove(e.ProjectItemFilePath);
                return;
            }

            var currentMarkers = _cachedCoverage.TryGet(e.ProjectItemFilePath);
            if (currentMarkers == null)
                return;

            UpdateMarkerSetWithLineMap(currentMarkers, e.LineMapFromPreviousContent.LineMap);
        }

        private static void UpdateMarkerSetWithLineMap(CoverageMarkerSet markerSetToUpdate, DocumentLineMap lineMap)
        {
            var updatedLines = new CoverageMarker[lineMap.ToSize];

            for (var i = 0; i < markerSetToUpdate.Markers.Length; i++)
            {
                var updatedLineNumber = lineMap.GetUpdatedLineForLine(i);

                if (updatedLineNumber >= 0)
                {
                    if (updatedLineNumber < updatedLines.Length)
                        updatedLines[updatedLineNumber] = markerSetToUpdate.Markers[i];
                }
            }

            markerSetToUpdate.Markers = updatedLines;
        }
        
        private void OnEvent(TestDataUpdatedEvent e)
        {
            // An update with no new, updated or removed tests can't change coverage, so nothing is
            // refreshed.
            if (e.NewTests.Length == 0 && e.UpdatedTests.Length == 0 && e.RemovedTests.Length == 0)
                return;

            // Only files with no cached covering tests, or covered by a new, updated or removed
            // test, are refreshed here, which limits the work done on each test update.
            RefreshAllCoverage(_model.GetAllComponents(), t => !_cachedCoveringTests.ContainsKey(t.FilePath) || e.NewTests.Concat(e.UpdatedTests).Concat(e.RemovedTests).Any(_cachedCoveringTests[t.FilePath].Contains));

            if (_testsToTarget != null)
            {
                // Removing a targeted test narrows the filter to the remaining targets. When none
                // are left, null clears the filter entirely. The published event is also handled
                // by this class, which stores the new filter and refreshes every tracked file.
                if (e.RemovedTests.Any(IsTargetedTest))
                {
                    var remainingTests = _testsToTarget.Except(e.RemovedTests.Select(t => t.TestName)).ToArray();
                    if (remainingTests.Length == 0)
                        remainingTests = null;

                    EventRouter.Publish(new CoverageFilterChangedEvent(remainingTests));
                }
            }
        }

        private void OnEvent(TestLocationsChangedEvent e)
        {
            // Only the code members whose locations changed are revisited, with no extra
            // condition.
            RefreshAllCoverage(e.AffectedCodeMembers, null);
        }

        private void OnEvent(EngineModeSwitchCompletedEvent e)
        {
            RefreshAllCoverage(_model.GetAllComponents());
        }

        private void OnEvent(CoverageFilterChangedEvent e)
        {
            _testsToTarget = e.TestsToTarget;
            // Each marker's look depends on the filter, so every tracked file is redrawn.
            RefreshAllCoverage(_model.GetAllComponents());
        }

        private void OnEvent(SystemDisabledEvent e)
        {
            _engineRunning = false;
            // Everything cached is discarded. After re-enabling, each tracked file starts again
            // with a full rebuild.
            _testsToTarget = null;
            _cachedCoverage.Clear();
            _cachedCoveringTests.Clear();
        }

        private void OnEvent(DteEditorWindowOpenedEvent e)
        {
            // The file is tracked before it is updated, so later refreshes include it. Its
            // coverage is published at once rather than waiting for the next event.
            _tracked.Add(e.DocumentFilePath);
            var codeMembers = _model.GetCodeMembersByFilePath(e.DocumentFilePath);
            if (codeMembers.Any())
                UpdateFileCoverageForFile(new MergedCodeCoverage(codeMembers), codeMembers.Any(i => i.IsVisibleInDTE));
        }

        private void OnEvent(DteEditorWindowClosedEvent e)
        {
            _tracked.Remove(e.DocumentFilePath);
            // Forgetting the caches means a reopened window always gets a full marker set.
            _cachedCoverage.Remove(e.DocumentFilePath);
            _cachedCoveringTests.Remove(e.DocumentFilePath);
        }

        private void OnEvent(CodeCoverageNeedsUpdatingEvent e)
        {
            // Clearing the cache forces every tracked file onto the full rebuild path instead of
            // the delta path.
            _cachedCoverage.Clear();
            RefreshAllCoverage(_model.GetAllComponents());
        }

        private void OnEvent(PrimaryBuildCompletedEvent e)
        {
            // Failed builds leave coverage untouched, and a successful one refreshes only the
            // built component.
            if(e.WasSuccessful)
                RefreshAllCoverage(new[]{_model.GetModelComponent(e.Component.UniqueName)});
        }

        private void RefreshAllCoverage(IEnumerable<ModelComponent> components, Func<ModelCodeMember, bool> conditions = null)
        {
            RefreshAllCoverage(components.SelectMany(c => c.CodeMembers), conditions);
        }

        private void RefreshAllCoverage(IEnumerable<ModelCodeMember> codeMembers, Func<ModelCodeMember, bool> conditions)
        {
            ModelCodeMember firstCodeMemberInFile;
            IEnumerable<ModelCodeMember> updatedCodeMembers;

            // Each code member leads to a refresh of its whole file. A file holding several
            // members can therefore be processed once per member.
            foreach (var codeMember in codeMembers)
            {
                firstCodeMemberInFile = codeMember;

                if (!_tracked.Contains(firstCodeMemberInFile.FilePath))
                    continue;

                if (conditions != null && !conditions(firstCodeMemberInFile))
                    continue;

                // All members of the file are fetched again, because coverage is merged per file
                // rather than per member.
                updatedCodeMembers = _model.GetCodeMembersByFilePath(firstCodeMemberInFile.FilePath);

                if (!updatedCodeMembers.Any())
                    continue;

                UpdateFileCoverageForFile(new MergedCodeCoverage(updatedCodeMembers), updatedCodeMembers.Any(i => i.IsVisibleInDTE));
            }
        }

        private void UpdateFileCoverageForFile(MergedCodeCoverage codeCoverage, bool isVisibleInDTE)
        {
            // When there is no coverage or the engine is stopped, an empty marker set is sent to
            // clear the editor, and the cached markers and covering tests are dropped.
            if (codeCoverage.CodeCoverage == null || !_engineRunning)
            {
                if (_cachedCoveringTests.ContainsKey(codeCoverage.FilePath))
                    _cachedCoveringTests.Remove(codeCoverage.FilePath);
                _cachedCoverage.Remove(codeCoverage.FilePath);

                EventRouter.Publish(new CodeCoverageUpdatedEvent(codeCoverage.FilePath, new CoverageMarkerSet()));
            }
            else
            {
                // Deltas are only valid when the cached markers line up one-to-one with the new
                // coverage. For example, 40 cached markers against 42 coverage lines forces a full
                // rebuild.
                var cachedCoverage = _cachedCoverage.TryGet(codeCoverage.FilePath);

                if (cachedCoverage == null || cachedCoverage.Markers.Length != codeCoverage.CodeCoverage.Length)
                    PreserializeAndDistributeCodeCoverage(codeCoverage, isVisibleInDTE);
                else
                    DistributeCoverageChangesForFile(cachedCoverage, codeCoverage, isVisibleInDTE);
            }
        }

        private void DistributeCoverageChangesForFile(CoverageMarkerSet currentMarkers, MergedCodeCoverage newCoverage, bool isVisibleInDTE)
        {
            // Tests are added by numeric id when they are absent or no longer match. They are
            // removed when their name is missing from the new covering tests.
            var coveringTestsToAdd = new Dictionary<uint, SimplifiedTest>();
            var coveringTestsToRemove = new List<uint>();

            foreach (var test in newCoverage.CoveringTests)
            {
                var simplifiedTest = new SimplifiedTest(test);
                SimplifiedTest existingTest;

                if (currentMarkers.CoveringTestsByNumericId.TryGetValue(test.NumericId, out existingTest) && existingTest.Matches(simplifiedTest))
                    continue;

                coveringTestsToAdd[test.NumericId] = simplifiedTest;
            }

            foreach (var testInfo in currentMarkers.CoveringTestsByNumericId)
            {
                if (!newCoverage.CoveringTestNames.Contains(testInfo.Value.TestName))
                    coveringTestsToRemove.Add(testInfo.Key);
            }

            var markerFactory = new MarkerFactory(isVisibleInDTE, _testsToTarget);
            var testCodeCoverage = currentMarkers.Markers;
            var fileCoverageToReturn = new List<CoverageMarkerDelta>();
            var filePath = newCoverage.FilePath;

            for (var i = 0; i < newCoverage.CodeCoverage.Length; i++)
            {
                var lineCoverage = newCoverage.CodeCoverage[i];
                // Indexing the cached array by `i` relies on the caller having checked that both
                // lengths are equal.
                var testCoverage = testCodeCoverage[i];
                var marker = markerFactory.CreateMarker(lineCoverage, i);

                if (marker == null && testCoverage != null)
                {
                    // Need to remove existing coverage
                    fileCoverageToReturn.Add(new CoverageMarkerDelta.MarkerRemovedDelta(i));
                }
                else if (marker != null && testCoverage == null)
                {
                    // Need to add coverage
                    marker.DocumentFilePath = filePath;
                    fileCoverageToReturn.Add(new CoverageMarkerDelta.CompleteMarkerReplacementDelta(marker));
                }
                else if (marker != null)
                {
                    if (marker.TestsAreMatching(testCoverage))
                    {
                        // Tests are matching, need to check fields
                        if (!marker.Fields.Matches(testCoverage.Fields))
                        {
                            // The same tests still cover the line, so only its fields and colours
                            // are sent, not a whole new marker.
                            fileCoverageToReturn.Add(new CoverageMarkerDelta.MarkerFieldDelta(i, marker.Fields, marker.Color, marker.SecondaryColor));
                        }
                    }
                    else
                    {
                        // Test are not matching, need to completely replace coverage
                        marker.DocumentFilePath = filePath;
                        fileCoverageToReturn.Add(new CoverageMarkerDelta.CompleteMarkerReplacementDelta(marker));
                    }
                }
            }

            // Nothing is published or re-cached when no line and no covering test changed.
            if (fileCoverageToReturn.Count > 0 || coveringTestsToAdd.Count > 0 || coveringTestsToRemove.Count > 0)
            {
                _cachedCoveringTests[filePath] = newCoverage.CoveringTests.ToHashSet();

                var coverageDeltas = new CoverageMarkerDeltaSet(fileCoverageToReturn, coveringTestsToAdd, coveringTestsToRemove);
                // The deltas are applied to the cached set, so the next comparison starts from
                // what was just published.
                coverageDeltas.ApplyUpdates(currentMarkers);

                EventRouter.Publish(ServiceLocator.Get<IEventPreserializer>().PreserializeEvent(new CodeCoverageUpdatedEvent(filePath, coverageDeltas)));
            }
        }

        private void PreserializeAndDistributeCodeCoverage(MergedCodeCoverage codeCoverage, bool isVisibleInDTE)
        {
            var testCoverage = codeCoverage.CodeCoverage;
            var filePath = codeCoverage.FilePath;
            var currentMarkers = new CoverageMarkerSet();
            var markerFactory = new MarkerFactory(isVisibleInDTE, _testsToTarget);

            // The dictionary is keyed by numeric id, the same key the delta path uses to spot
            // added or changed tests.
            currentMarkers.CoveringTestsByNumericId = new Dictionary<uint, SimplifiedTest>(codeCoverage.CoveringTests.Count);

            foreach (var test in codeCoverage.CoveringTests)
                currentMarkers.CoveringTestsByNumericId[test.NumericId] = new SimplifiedTest(test);

            currentMarkers.Markers = new CoverageMarker[testCoverage.Length];

            for (var i = 0; i < testCoverage.Length; i++)
            {
                var lineCoverage = testCoverage[i];
                var marker = markerFactory.CreateMarker(lineCoverage, i);
                if (marker != null)
                {
                    marker.DocumentFilePath = filePath;
                    marker.MarkerSet = currentMarkers;
                }

                // Null entries are stored as well, so that array index always equals line index
                // for later deltas and line-map updates.
                currentMarkers.Markers[i] = marker;
            }

            _cachedCoveringTests[filePath] = codeCoverage.CoveringTests.ToHashSet();
            _cachedCoverage[filePath] = currentMarkers;

            EventRouter.Publish(ServiceLocator.Get<IEventPreserializer>().PreserializeEvent(new CodeCoverageUpdatedEvent(filePath, currentMarkers)));
        }

        private void OnEvent(EngineEnabledEvent e)
        {
            _engineRunning = true;
        }

        private bool IsTargetedTest(ModelTest t)
        {
            // Called only after `_testsToTarget` has been checked for null.
            return _testsToTarget.Contains(t.TestName);
        }
    }
}
