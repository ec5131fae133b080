/*
 * Keeps line-by-line coverage markers for documents open in editor windows and rebuilds them when
 * builds finish, test data or test locations change, or the coverage filter or display options
 * change. It publishes either a complete marker set or a set of deltas against the last set it
 * published. Editor open and close events maintain the watched paths that gate most updates.
 * Update requests fan out from components to code members to whole documents, and
 * issueUpdatedCoverageMarkers then chooses a full or an incremental update from the cached set. It
 * also answers RDI scope requests by choosing, from the run tests with RDI data that cover a
 * scope's first line, a primary test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class CoverageWatcher
    {
        private readonly IModelDataStore _modelDataStore;

        /// <summary>
        /// Paths of documents with an open editor window. issueUpdatesForCodeMembers ignores
        /// members whose file is not in this set, so closed documents receive no marker updates.
        /// </summary>
        private readonly HashSet<FilePath> _watchedDocumentFilePaths = new HashSet<FilePath>();
        /// <summary>
        /// The marker set last published for each document. Incremental updates diff against it and
        /// patch it in place, and edits shift its lines. Removing an entry forces the next update
        /// for that document to be a full one.
        /// </summary>
        private readonly Dictionary<FilePath, CoverageMarkerSet> _lastPublishedMarkerUpdatedByDocumentFilePath = new Dictionary<FilePath, CoverageMarkerSet>();
        /// <summary>
        /// Covering tests recorded when each document was last published.
        /// TestUpdateEventCoverageUpdateFilter uses them to limit which members are refreshed after
        /// a test data change.
        /// </summary>
        private readonly Dictionary<FilePath, HashSet<ModelTest>> _coveringTestsByDocumentFilePath = new Dictionary<FilePath, HashSet<ModelTest>>();

        /// <summary>
        /// Names of the tests that coverage is restricted to, or null for no restriction. It is
        /// passed to every MarkerFactory and also narrows RDI scope lookups.
        /// </summary>
        private HashSet<TestName> _filterTargets;
        private TestName _testsWindowSelectedTest;
        private PrimaryTestResolver _primaryTestResolver;
        /// <summary>
        /// Set by EngineEnabledEvent and cleared by SystemDisabledEvent. While false, every marker
        /// update publishes an empty set instead of computed markers.
        /// </summary>
        private bool _systemEnabled;

        /// <summary>
        /// Every handler is registered on the foreground subscription thread, and all of them read
        /// or write the path sets and dictionaries above.
        /// </summary>
        public CoverageWatcher()
        {
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            _primaryTestResolver = new PrimaryTestResolver();
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<DteEditorWindowOpenedEvent>(dteEditorWindowOpened, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<DteEditorWindowClosedEvent>(dteEditorWindowClosed, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<DteProjectItemUpdatedEvent>(dteProjectItemUpdated, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(compilationCompleted, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(forceCodeCoverageUpdate, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(coverageFilterChanged, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<ShowCoverageForTestsChangedEvent>(showCoverageForTestsChanged, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(testDataUpdated, EventSubscriptionThread.Foreground, null, 250);
            EventRouter.SubscribeTo<TestLocationsChangedEvent>(testLocationsChanged, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<RdiScopeToolTipInfoRequestedEvent>(scopeToolTipInfoRequested, EventSubscriptionThread.Foreground);
            EventRouter.SubscribeTo<RdiScopeFrameRequestedUsingScopeEvent>(scopeFrameRequestedUsingScopeEvent, EventSubscriptionThread.Foreground);
        }

        /// <summary>
        /// Maps an RDI scope to the first source line it starts on, then requests either an
        /// aggregated frame across all qualifying covering tests or a single frame for the primary
        /// test.
        /// </summary>
        private void scopeFrameRequestedUsingScopeEvent(RdiScopeFrameRequestedUsingScopeEvent e)
        {
            var scopeLine = _modelDataStore.CoverageDatabase.GetStartingSourceLineOfScope(e.ScopeId);

            // An unknown scope gets no reply from this handler at all, unlike the tooltip handler
            // below, which always replies.
            if (scopeLine == null)
                return;

            var coverageDetails = resolveCoverageDetailsForScope(scopeLine.Value, e.DocumentFilePath);
            var documentLocation = new SelectedDocumentLine(e.DocumentFilePath, scopeLine.Value.LineIndex + 1);

            // When no run test with RDI data covers the line, a frame is still published, carrying
            // the request's progress activity id and an explanatory message in place of data.
            if (coverageDetails == null || coverageDetails.PrimaryTest?.Test == null)
            {
                EventRouter.Publish(new RdiScopeFrameProvidedEvent(new PresentableRdiScopeFrame(e.ProgressActivityId, null, null, documentLocation, null, "No covering test found with available RDI data", null, RdiScopeFrameIdentifier.Empty, 0, 0, 0)));
                return;
            }

            if (e.IsAggregation)
            {
                // Aggregation passes the names of every filtered covering test and an empty
                // data-point filter array.
                EventRouter.Publish(new RdiScopeFrameAggregationRequestedEvent
                (
                    coverageDetails.AllCoveringTests.Select(t => t.TestName).ToArray(),
                    documentLocation,
                    0,
                    new RdiDataPointFilter[] {},
                    e.UiRequestPoint,
                    e.ProgressActivityId,
                    e.ScopeId,
                    true
                ));
            }
            else
            {
                // A single frame targets only the primary test chosen by PrimaryTestResolver, with
                // uint.MaxValue and empty frame identifiers as given.
                EventRouter.Publish(new RdiScopeFrameRequestedEvent
                (
                    new UiScopeFrameIdentifier(documentLocation, uint.MaxValue, coverageDetails.PrimaryTest.Test.TestName),
                    null,
                    e.UiRequestPoint,
                    e.ProgressActivityId,
                    RdiScopeFrameIdentifier.Empty,
                    e.ScopeId,
                    default(RdiScopeFrameIdentifier),
                    true
                ));
            }
        }

        /// <summary>
        /// Publishes exactly one RdiScopeToolTipInfoProvidedEvent per request. The info is null
        /// when the scope has no known starting line or that line has no coverage points.
        /// </summary>
        private void scopeToolTipInfoRequested(RdiScopeToolTipInfoRequestedEvent e)
        {
            var scopeLine = _modelDataStore.CoverageDatabase.GetStartingSourceLineOfScope(e.ScopeId);

            if (scopeLine == null)
            {
                EventRouter.Publish(new RdiScopeToolTipInfoProvidedEvent(e.DocumentFilePath, e.LineIndex, e.ScopeId, null));
                return;
            }

            var coverageDetails = resolveCoverageDetailsForScope(scopeLine.Value, e.DocumentFilePath);

            if (coverageDetails == null)
            {
                EventRouter.Publish(new RdiScopeToolTipInfoProvidedEvent(e.DocumentFilePath, e.LineIndex, e.ScopeId, null));
                return;
            }

            // The count is the length of the covering-test list, which holds one entry per
            // qualifying coverage point.
            EventRouter.Publish(new RdiScopeToolTipInfoProvidedEvent(e.DocumentFilePath, e.LineIndex, e.ScopeId,
                new RdiScopeToolTipInfo(
                    coverageDetails.PrimaryTest?.Test != null ? new SimplifiedTest(coverageDetails.PrimaryTest.Test) : null,
                    coverageDetails.PrimaryTest.Source,
                    coverageDetails.AllCoveringTests.Count,
                    e.ScopeId
                )
            ));
        }

        /// <summary>
        /// Collects tests from the coverage points on the scope's starting line, keeping only tests
        /// that have run, have an RDI storage id and pass the current filter. A line with no
        /// coverage points returns null. A line whose points all fail these checks still returns a
        /// result, built from an empty list.
        /// </summary>
        private ResolvedCoveredScope resolveCoverageDetailsForScope(SourceLine scopeLine, FilePath documentFilePath)
        {
            var documentSource = DocumentSourceHelper.GetDocumentSource(_modelDataStore.GetCodeMembersByFilePath(documentFilePath));

            var coveragePointsForLine = documentSource.GetLineCoveragePoints(scopeLine.LineIndex);

            var coveringTests = new List<ModelTest>();

            if (coveragePointsForLine == null)
                return null;

            foreach (var coveragePoint in coveragePointsForLine)
            {
                var test = coveragePoint.GetTest();

                // Tests that have not run, or that stored no RDI data, cannot supply a frame, so
                // they are skipped here.
                if (test.HasRun && test.ExecutionOutput.RdiStorageId != null)
                {
                    // The list is appended once per coverage point, so a test reached through two
                    // points on the line appears twice.
                    if (_filterTargets == null || _filterTargets.Contains(test.TestName))
                        coveringTests.Add(test);
                }
            }

            return new ResolvedCoveredScope(_primaryTestResolver.SelectPrimaryTest(coveringTests), coveringTests);
        }

        /// <summary>
        /// Keeps the cached markers aligned with edited text so the next incremental diff compares
        /// the right lines.
        /// </summary>
        private void dteProjectItemUpdated(DteProjectItemUpdatedEvent e)
        {
            // Without a line map the old positions cannot be translated. The cache is dropped
            // instead, which makes the next update for this file a full one.
            if (e.LineMapFromPreviousContent == null)
            {
                _lastPublishedMarkerUpdatedByDocumentFilePath.Remove(e.ProjectItemFilePath);
                return;
            }

            var coverageMarkerSet = _lastPublishedMarkerUpdatedByDocumentFilePath.TryGet(e.ProjectItemFilePath);
            if (coverageMarkerSet == null)
                return;

            mapMarkersToUpdatedLinePositions(coverageMarkerSet, e.LineMapFromPreviousContent.LineMap);
        }
        private void mapMarkersToUpdatedLinePositions(CoverageMarkerSet markerSet, DocumentLineMap lineMap)
        {
            var updatedMarkers = new CoverageMarker[lineMap.ToSize];
            for (var i = 0; i < markerSet.Markers.Length; i++)
            {
                var updatedLineIndex = lineMap.GetUpdatedLineForLine(i);
                if (updatedLineIndex >= 0 && updatedLineIndex < updatedMarkers.Length)
                    updatedMarkers[updatedLineIndex] = markerSet.Markers[i];
            }

            // The new length equals ToSize, which issueUpdatedCoverageMarkers compares with the
            // document's line count when choosing incremental or full.
            markerSet.Markers = updatedMarkers;
        }

        /// <summary>
        /// Returns early when nothing was added, updated or removed. Otherwise it refreshes only
        /// the members the test-update filter selects from the cached covering tests.
        /// </summary>
        private void testDataUpdated(TestDataUpdatedEvent e)
        {
            if (e.NewTests.Count == 0 && e.UpdatedTests.Count == 0 && e.RemovedTests.Count == 0)
                return;

            issueUpdatesForComponents(_modelDataStore.GetAllComponents(), new TestUpdateEventCoverageUpdateFilter(_coveringTestsByDocumentFilePath, e, _modelDataStore.CoverageDatabase));

            // If removed tests were part of the filter, a new filter is published without them.
            // For example, a filter of {A, B} with A removed becomes {B}. If both are removed, the
            // filter becomes null, which means no restriction.
            if (_filterTargets != null && e.RemovedTests.Any(t => _filterTargets.Contains(t.TestName)))
            {
                var remainingFilteredTestNames = _filterTargets.Except(e.RemovedTests.Select(t => t.TestName)).ToArray();

                // Ensure that we don't accidentally have an empty, non-null set of remaining tests
                if (remainingFilteredTestNames.Length == 0)
                    remainingFilteredTestNames = null;

                // This class subscribes to CoverageFilterChangedEvent itself, so this publish also
                // reaches coverageFilterChanged, which stores the new filter and refreshes every
                // component.
                EventRouter.Publish(new CoverageFilterChangedEvent(remainingFilteredTestNames));
            }
        }

        private void testLocationsChanged(TestLocationsChangedEvent e)
        {
            issueUpdatesForCodeMembers(e.AffectedCodeMembers, null);
        }

        private void showCoverageForTestsChanged(ShowCoverageForTestsChangedEvent e)
        {
            issueUpdatesForComponents(_modelDataStore.GetAllComponents(), null);
        }

        /// <summary>
        /// The filter is stored before refreshing because issueIncrementalUpdate and
        /// issueFullUpdate read _filterTargets when they build their MarkerFactory.
        /// </summary>
        private void coverageFilterChanged(CoverageFilterChangedEvent e)
        {
            _filterTargets = e.TestsToTarget;
            issueUpdatesForComponents(_modelDataStore.GetAllComponents(), null);
        }

        private void engineEnabled(EngineEnabledEvent e)
        {
            _systemEnabled = true;
        }

        /// <summary>
        /// Clears the filter and both per-document caches, so the first update after re-enabling is
        /// a full one for every document.
        /// </summary>
        private void systemDisabled(SystemDisabledEvent e)
        {
            _systemEnabled = false;
            _filterTargets = null;
            _lastPublishedMarkerUpdatedByDocumentFilePath.Clear();
            _coveringTestsByDocumentFilePath.Clear();
        }

        /// <summary>
        /// The path is recorded first so later update requests reach this document. The first
        /// markers are then built directly, without the watched-path check.
        /// </summary>
        private void dteEditorWindowOpened(DteEditorWindowOpenedEvent e)
        {
            _watchedDocumentFilePaths.Add(e.DocumentFilePath);

            var codeMembers = _modelDataStore.GetCodeMembersByFilePath(e.DocumentFilePath);

            if (codeMembers.Any())
            {
                var coreSettings = ServiceLocator.Get<CoreSettings>();

                issueUpdatedCoverageMarkers(
                    codeMembers,
                    codeMembers.Any(m => m.Component.SnapshotComponent.Settings.Get(coreSettings.AnalyseExecutionTimes)));
            }
        }

        /// <summary>
        /// Drops all state for the document, so reopening it starts with a full update.
        /// </summary>
        private void dteEditorWindowClosed(DteEditorWindowClosedEvent e)
        {
            _watchedDocumentFilePaths.Remove(e.DocumentFilePath);
            _lastPublishedMarkerUpdatedByDocumentFilePath.Remove(e.DocumentFilePath);
            _coveringTestsByDocumentFilePath.Remove(e.DocumentFilePath);
        }

        /// <summary>
        /// Clearing the cache turns every watched document's next update into a full rebuild.
        /// </summary>
        private void forceCodeCoverageUpdate(CodeCoverageNeedsUpdatingEvent e)
        {
            _lastPublishedMarkerUpdatedByDocumentFilePath.Clear();
            issueUpdatesForComponents(_modelDataStore.GetAllComponents(), null);
        }

        /// <summary>
        /// Failed builds are ignored. A successful build refreshes only that component's members,
        /// looked up by unique name.
        /// </summary>
        private void compilationCompleted(PrimaryBuildCompletedEvent e)
        {
            if (e.WasSuccessful)
                issueUpdatesForComponents(new [] { _modelDataStore.GetModelComponent(e.Component.UniqueName) }, null);
        }

        private void issueUpdatesForComponents(IEnumerable<ModelComponent> components, ICoverageUpdateFilter filter)
        {
            issueUpdatesForCodeMembers(
                components.SelectMany(c => c.CodeMembers),
                filter);
        }

        /// <summary>
        /// Each member that passes the watched-path and filter checks rebuilds its entire document.
        /// For a document with several members, the later calls usually find the cache current and
        /// publish nothing.
        /// </summary>
        private void issueUpdatesForCodeMembers(IEnumerable<ModelCodeMember> codeMembers, ICoverageUpdateFilter filter)
        {
            foreach (var codeMember in codeMembers)
            {
                if (_watchedDocumentFilePaths.Contains(codeMember.FilePath) && (filter == null || filter.FilterCodeMemberForCoverageUpdate(codeMember)))
                {
                    var documentCodeMembers = _modelDataStore.GetCodeMembersByFilePath(codeMember.FilePath);

                    if (documentCodeMembers.Any())
                    {
                        var coreSettings = ServiceLocator.Get<CoreSettings>();
                        issueUpdatedCoverageMarkers(
                            documentCodeMembers,
                            documentCodeMembers.Any(m => m.Component.SnapshotComponent.Settings.Get(coreSettings.AnalyseExecutionTimes)));
                    }
                }
            }
        }

        /// <summary>
        /// Chooses between a full and an incremental update for one document. When the system is
        /// disabled, it drops the document's covering tests and publishes an empty marker set
        /// instead.
        /// </summary>
        private void issueUpdatedCoverageMarkers(IEnumerable<ModelCodeMember> members, bool includeExecutionTimes)
        {
            var documentSource = DocumentSourceHelper.GetDocumentSource(members);

            if (!_systemEnabled)
            {
                if (_coveringTestsByDocumentFilePath.ContainsKey(documentSource.FilePath))
                    _coveringTestsByDocumentFilePath.Remove(documentSource.FilePath);

                EventRouter.Publish(new CodeCoverageUpdatedEvent(documentSource.FilePath, new CoverageMarkerSet()));

                return;
            }

            var lastCoverageMarkerUpdate = _lastPublishedMarkerUpdatedByDocumentFilePath.TryGet(documentSource.FilePath);

            // The cache is reused only when its length matches the current line count. For
            // example, 120 cached markers against a 121-line document triggers a full update.
            if (lastCoverageMarkerUpdate == null || lastCoverageMarkerUpdate.Markers.Length != documentSource.LineCount)
                issueFullUpdate(documentSource, includeExecutionTimes);
            else
                issueIncrementalUpdate(lastCoverageMarkerUpdate, documentSource, includeExecutionTimes);
        }

        /// <summary>
        /// Diffs the document against the last published set. New or changed tests are found by
        /// numeric id, removed tests by name, and every line's marker is recomputed and compared.
        /// Something is published only when a marker or test changed. The cached set is patched
        /// first, so it keeps matching what the UI has received.
        /// </summary>
        private void issueIncrementalUpdate(CoverageMarkerSet lastUpdateSet, ICoverageDocumentSource documentSource, bool includeExecutionTimes)
        {
            var updatedCoveringTests = new Dictionary<uint, SimplifiedTest>();
            var removedCoveringTests = new List<uint>();
            var filePath = documentSource.FilePath;

            foreach (var test in documentSource.CoveringTests)
            {
                var simplifiedTest = new SimplifiedTest(test);
                // A test counts as updated when its id is new or its simplified form no longer
                // matches the cached one.
                if (!lastUpdateSet.CoveringTestsByNumericId.TryGetValue(test.NumericId, out SimplifiedTest existingTest) || !existingTest.Matches(simplifiedTest))
                    updatedCoveringTests[test.NumericId] = simplifiedTest;
            }

            foreach (var numericTestId in lastUpdateSet.CoveringTestsByNumericId)
            {
                if (!documentSource.CoveringTestNames.Contains(numericTestId.Value.TestName))
                    removedCoveringTests.Add(numericTestId.Key);
            }

            var markerFactory = new MarkerFactory(includeExecutionTimes, _filterTargets);
            var scopeBraceClosingColors = new Dictionary<RdiScopeDurableId, LightweightColor>();
            var markers = lastUpdateSet.Markers;
            var markerDeltas = new List<CoverageMarkerDelta>();

            for (var lineIndex = 0; lineIndex < documentSource.LineCount; lineIndex++)
            {
                // Only the first scope starting and the first scope ending on each line take part
                // in brace colouring.
                var branchStartingOnThisLine = documentSource.GetFirstScopeStartingOnLine(lineIndex);
                var branchEndingOnThisLine = documentSource.GetFirstScopeEndingOnLine(lineIndex);
                var existingMarker = markers[lineIndex];

                var marker = markerFactory.CreateMarker(
                    documentSource.GetLineCoveragePoints(lineIndex),
                    documentSource.GetEntryCoveragePoints(lineIndex),
                    documentSource.GetExceptionCoveragePoints(lineIndex),
                    branchStartingOnThisLine,
                    branchEndingOnThisLine,
                    lineIndex);

                if (marker != null)
                {
                    var hasExistingScopeStartColor = false;
                    var scopeStartColor = default(LightweightColor);

                    if (!branchStartingOnThisLine.IsNull)
                    {
                        // Records the colour of the line where a scope opens, keyed by durable id,
                        // so the line where it closes can reuse it.
                        scopeBraceClosingColors[branchStartingOnThisLine.DurableId] = marker.Color;
                    }

                    if (!branchEndingOnThisLine.IsNull)
                    {
                        // The closing line takes the opening colour only when the opening line was
                        // visited earlier in this pass and produced a marker.
                        hasExistingScopeStartColor = scopeBraceClosingColors.TryGetValue(branchEndingOnThisLine.DurableId, out scopeStartColor);
                    }

                    if (hasExistingScopeStartColor)
                        marker.Fields.ScopeCloseBraceColor = scopeStartColor;
                }

                if (marker == null && existingMarker != null)
                {
                    markerDeltas.Add(new CoverageMarkerDelta.MarkerRemovedDelta(lineIndex));
                }
                else if (marker != null && existingMarker == null)
                {
                    markerDeltas.Add(new CoverageMarkerDelta.CompleteMarkerReplacementDelta(marker));
                }
                else if (marker != null)
                {
                    // When the complex data is unchanged, only fields and colours are sent, and
                    // only if they differ. Otherwise the whole marker is replaced.
                    if (marker.ComplexDataIsMatching(existingMarker))
                    {
                        if (!marker.Fields.Matches(existingMarker.Fields))
                            markerDeltas.Add(new CoverageMarkerDelta.MarkerFieldDelta(
                                lineIndex,
                                marker.Fields,
                                marker.Color,
                                marker.SecondaryColor));
                    }
                    else
                    {
                        markerDeltas.Add(new CoverageMarkerDelta.CompleteMarkerReplacementDelta(marker));
                    }
                }
            }

            if (markerDeltas.Count > 0 || updatedCoveringTests.Count > 0 || removedCoveringTests.Count > 0)
            {
                // The covering-test snapshot is refreshed only when publishing, so the test update
                // filter compares against what was last sent.
                _coveringTestsByDocumentFilePath[filePath] = documentSource.CoveringTests.ToHashSet();

                var deltaSet = new CoverageMarkerDeltaSet(markerDeltas, updatedCoveringTests, removedCoveringTests);

                // The deltas are applied to the cached set before publishing, so the next diff
                // starts from the state the published deltas describe.
                deltaSet.ApplyUpdates(lastUpdateSet);

                EventRouter.Publish(
                    ServiceLocator.Get<IEventPreserializer>()
                        .PreserializeEventForPrimaryLane(new CodeCoverageUpdatedEvent(filePath, deltaSet)));
            }
        }

        /// <summary>
        /// Rebuilds every marker and the covering-test table for a document, stores them as the new
        /// cache, and publishes the complete set. Lines with no marker stay null in the array.
        /// </summary>
        private void issueFullUpdate(ICoverageDocumentSource documentSource, bool includeExecutionTimes)
        {
            var filePath = documentSource.FilePath;
            var markerSet = new CoverageMarkerSet();
            var markerFactory = new MarkerFactory(includeExecutionTimes, _filterTargets);

            // Uses the HashSet count for capacity when available, and otherwise enumerates the
            // covering tests once to count them.
            markerSet.CoveringTestsByNumericId = new Dictionary<uint, SimplifiedTest>((documentSource.CoveringTests as HashSet<ModelTest>)?.Count ?? documentSource.CoveringTests.Count());

            foreach (var test in documentSource.CoveringTests)
            {
                markerSet.CoveringTestsByNumericId[test.NumericId] = new SimplifiedTest(test);
            }

            var scopeBraceClosingColors = new Dictionary<RdiScopeDurableId, LightweightColor>();
            markerSet.Markers = new CoverageMarker[documentSource.LineCount];

            for (var lineIndex = 0; lineIndex < documentSource.LineCount; lineIndex++)
            {
                var branchStartingOnThisLine = documentSource.GetFirstScopeStartingOnLine(lineIndex);
                var branchEndingOnThisLine = documentSource.GetFirstScopeEndingOnLine(lineIndex);

                var marker = markerFactory.CreateMarker(
                    documentSource.GetLineCoveragePoints(lineIndex),
                    documentSource.GetEntryCoveragePoints(lineIndex),
                    documentSource.GetExceptionCoveragePoints(lineIndex),
                    branchStartingOnThisLine,
                    branchEndingOnThisLine,
                    lineIndex
                );

                if (marker != null)
                {
                    // Full-update markers get a back-reference to their owning set, which the
                    // incremental path does not set.
                    marker.MarkerSet = markerSet;
                    var hasExistingScopeStartColor = false;
                    var scopeStartColor = default(LightweightColor);

                    if (!branchStartingOnThisLine.IsNull)
                    {
                        scopeBraceClosingColors[branchStartingOnThisLine.DurableId] = marker.Color;
                    }

                    if (!branchEndingOnThisLine.IsNull)
                    {
                        hasExistingScopeStartColor = scopeBraceClosingColors.TryGetValue(branchEndingOnThisLine.DurableId, out scopeStartColor);
                    }

                    if (hasExistingScopeStartColor)
                        marker.Fields.ScopeCloseBraceColor = scopeStartColor;
                }

                markerSet.Markers[lineIndex] = marker;
            }

            // Both caches are stored before publishing, so a later incremental update diffs
            // against exactly this set.
            _coveringTestsByDocumentFilePath[filePath] = documentSource.CoveringTests.ToHashSet();
            _lastPublishedMarkerUpdatedByDocumentFilePath[filePath] = markerSet;

            EventRouter.Publish(
                ServiceLocator.Get<EngineHosting.IEventPreserializer>()
                    .PreserializeEventForPrimaryLane(new CodeCoverageUpdatedEvent(filePath, markerSet)));
        }
    }
}
