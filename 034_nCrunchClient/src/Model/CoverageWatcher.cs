/*
 * Turns the per-line test coverage held in the UI data store into coverage marker arrays for files
 * open in the editor, and publishes a CodeCoverageUpdatedEvent whenever a file's markers change.
 * CoverageWatcher subscribes to system, editor, build, filter and test events in its constructor,
 * and each handler funnels into the GenerateFileCodeCoverage overloads. Those overloads narrow the
 * affected code members to tracked files, merge every member of a file, build one marker per line
 * and skip publishing when the markers are equivalent to the ones cached for that file. The
 * enabled flag and the targeted test set, both shared fields, shape every marker array.
 * CoveredLine and CoveredExceptionLine hold a line index recorded against a code member version
 * and remap it forward when that member's version increases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class CoverageWatcher
    {
        #region Construction

        /// <summary>
        /// Source of every component and code member lookup, including the per-file member lookups
        /// used to merge a file's coverage.
        /// </summary>
        private readonly IUIDataStore _uiDataStore;

        /// <summary>
        /// Coverage starts disabled, so until a SystemEnabledEvent arrives every generated marker
        /// array is empty.
        /// </summary>
        public CoverageWatcher()
        {
            _uiDataStore = ServiceLocator.Get<IUIDataStore>();

            EventRouter.SubscribeTo<SystemEnabledEvent>(OnSystemEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(OnSystemDisabled);
            EventRouter.SubscribeTo<DteEditorWindowOpenedEvent>(OnEditorWindowOpened);
            EventRouter.SubscribeTo<DteEditorWindowClosedEvent>(OnEditorWindowClosed);
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(OnPrimaryBuildCompleted);
            EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(OnCodeCoverageNeedsUpdating);
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(OnCoverageFilterChanged);
            EventRouter.SubscribeTo<EngineModeSwitchCompletedEvent>(OnEngineModeSwitchCompleted);
            // This is the only subscription given a publication delay argument, here 250.
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(OnTestDataUpdated, maximumEventPublicationDelay: 250);
            EventRouter.SubscribeTo<TestLocationsChangedEvent>(OnTestLocationsChanged);
        }

        /// <summary>
        /// Regenerates only the tracked files whose cached covering tests include a new, changed or
        /// removed test. A file with no cached entry passes the pre-filter and is always
        /// regenerated.
        /// </summary>
        private void OnTestDataUpdated(TestDataUpdatedEvent e)
        {
            // An event with all three arrays empty cannot change any file's coverage, so it is
            // ignored.
            if (e.NewTests.Length == 0 && e.ChangedTests.Length == 0 && e.RemovedTests.Length == 0)
                return;

            GenerateFileCodeCoverage(_uiDataStore.GetAllComponents(), codeMember =>
            {
                HashSet<TestName> coveringTests;
                if (!_filteredFileCoveringTests.TryGetValue(codeMember.FilePath, out coveringTests))
                    return true;
                return e.NewTests.Concat(e.ChangedTests).Concat(e.RemovedTests).Any(t => coveringTests.Contains(t.TestName));
            });

            // When a removed test was targeted, the filter is republished without it. An empty
            // remainder becomes null, which clears targeting. Because this class also subscribes
            // to CoverageFilterChangedEvent, the new filter comes back through
            // OnCoverageFilterChanged and regenerates every file.
            if (_testsToCover != null && e.RemovedTests.Any(IsTestTargeted))
            {
                var remaingTargetedTests = _testsToCover.Except(e.RemovedTests.Select(t => t.TestName)).ToArray();
                if (remaingTargetedTests.Length == 0)
                    remaingTargetedTests = null;
                EventRouter.Publish(new CoverageFilterChangedEvent(remaingTargetedTests));
            }
        }

        private void OnTestLocationsChanged(TestLocationsChangedEvent e)
        {
            // Only the code members named by the event are regenerated, not whole components.
            GenerateFileCodeCoverage(e.AffectedCodeMembers);
        }

        private void OnEngineModeSwitchCompleted(EngineModeSwitchCompletedEvent e)
        {
            GenerateFileCodeCoverage(_uiDataStore.GetAllComponents());
        }

        private void OnCoverageFilterChanged(CoverageFilterChangedEvent e)
        {
            // Set before regenerating because the MarkerFactory built for each file reads this
            // field; null means no test is targeted.
            _testsToCover = e.TestsToTarget;
            GenerateFileCodeCoverage(_uiDataStore.GetAllComponents());
        }

        #endregion

        #region Event Subscriptions

        /// <summary>
        /// Clears the targeting and both caches, so the next regeneration republishes every file.
        /// Tracked paths are kept, so files still open stay tracked.
        /// </summary>
        private void OnSystemDisabled(SystemDisabledEvent e)
        {
            _coverageEnabled = false;
            _testsToCover = null;
            _filteredTestCoverage.Clear();
            _filteredFileCoveringTests.Clear();
        }

        private void OnEditorWindowOpened(DteEditorWindowOpenedEvent e)
        {
            // Tracking the path lets later events regenerate this file. The generation below calls
            // the MergedCodeCoverage overload directly, which does not check tracking.
            _trackedFilePaths.Add(e.DocumentFilePath);

            var component = _uiDataStore.GetCodeMembersByFilePath(e.DocumentFilePath);
            if (component.Any())
            {
                var fileCoverage = new MergedCodeCoverage(component);
                // Execution times are considered if any member's component has
                // AnalyseExecutionTimes enabled.
                GenerateFileCodeCoverage(fileCoverage, component.Any(m => m.Component.SnapshotComponent.Config.AnalyseExecutionTimes));
            }
        }

        /// <summary>
        /// Dropping both caches means a reopened file is published again even if its markers did
        /// not change.
        /// </summary>
        private void OnEditorWindowClosed(DteEditorWindowClosedEvent e)
        {
            _trackedFilePaths.Remove(e.DocumentFilePath);
            _filteredTestCoverage.Remove(e.DocumentFilePath);
            _filteredFileCoveringTests.Remove(e.DocumentFilePath);
        }

        private void OnCodeCoverageNeedsUpdating(CodeCoverageNeedsUpdatingEvent e)
        {
            // Emptying the marker cache makes every tracked file publish, even when its markers
            // equal the previous ones.
            _filteredTestCoverage.Clear();
            GenerateFileCodeCoverage(_uiDataStore.GetAllComponents());
        }

        private void OnPrimaryBuildCompleted(PrimaryBuildCompletedEvent e)
        {
            // A failed build leaves existing coverage untouched.
            if (!e.WasSuccessful)
                return;

            var affectedComponents = new[]
                                     {
                                         _uiDataStore.GetComponent(e.Component.UniqueName)
                                     };
            GenerateFileCodeCoverage(affectedComponents);
        }

        #endregion

        #region Generating file code coverage

        private void GenerateFileCodeCoverage(IEnumerable<UIComponent> affectedComponents, Func<UICodeMember, bool> preFilter = null)
        {
            GenerateFileCodeCoverage(affectedComponents.SelectMany(c => c.CodeMembers), preFilter);
        }

        /// <summary>
        /// A file with several members in the sequence is rebuilt once per member. After the first
        /// pass fills the cache, the later identical passes return before publishing.
        /// </summary>
        private void GenerateFileCodeCoverage(IEnumerable<UICodeMember> affectedCodeMembers, Func<UICodeMember, bool> preFilter = null)
        {
            foreach (var codeMember in affectedCodeMembers)
            {
                // Untracked files are skipped before the pre-filter runs, so the pre-filter only
                // sees open files.
                if (!_trackedFilePaths.Contains(codeMember.FilePath))
                    continue;

                if (preFilter == null || preFilter(codeMember))
                {
                    // All members in the file, across components, are merged so the markers cover
                    // the whole file and not just this member.
                    var snapshotComponentMembers = _uiDataStore.GetCodeMembersByFilePath(codeMember.FilePath);

                    if (!snapshotComponentMembers.Any())
                        continue;

                    var snapshotFile = new MergedCodeCoverage(snapshotComponentMembers);
                    GenerateFileCodeCoverage(snapshotFile, snapshotComponentMembers.Any(m => m.Component.SnapshotComponent.Config.AnalyseExecutionTimes));
                }
            }
        }

        private void GenerateFileCodeCoverage(MergedCodeCoverage snapshotFile, bool codeMemberAnalysedForExecutionTimes)
        {
            var testCoverage = snapshotFile.CodeCoverage;

            var filePath = snapshotFile.FilePath;
            CoverageMarker[] coverageMarkerCollection;

            var markerFactory = new MarkerFactory(codeMemberAnalysedForExecutionTimes, _testsToCover);

            // Missing coverage or disabled coverage yields an empty array. It still passes through
            // the cache comparison, so an empty result is published once to clear markers.
            if (testCoverage == null || !_coverageEnabled)
            {
                coverageMarkerCollection = new CoverageMarker[0];
            }
            else
            {
                coverageMarkerCollection = new CoverageMarker[testCoverage.Length];

                for (var lineIndex = 0; lineIndex < testCoverage.Length; lineIndex++)
                {
                    var coverageResult = testCoverage[lineIndex];

                    // The factory may return null for a line. That slot stays null, and only
                    // non-null markers get the file path.
                    var marker = markerFactory.CreateMarker(coverageResult, lineIndex);
                    if (marker != null)
                        marker.DocumentFilePath = filePath;

                    coverageMarkerCollection[lineIndex] = marker;
                }
            }

            // Returning here also skips the covering-test refresh, so _filteredFileCoveringTests
            // changes only when the markers change.
            if (DoesFilteredCodeCoverageMatchExisting(filePath, coverageMarkerCollection))
                return;

            // OnTestDataUpdated's pre-filter consults this set to decide whether a test change
            // touches this file.
            _filteredFileCoveringTests[filePath] = snapshotFile.CoveringTests.ToHashSet();

            EventRouter.Publish(new CodeCoverageUpdatedEvent(filePath, coverageMarkerCollection));
        }

        /// <summary>
        /// Returns true only when a cached array exists with the same length and every pair is
        /// equivalent. Otherwise it caches the new array and returns false. For example, 10 cached
        /// markers against 12 new ones gives false and replaces the cache.
        /// </summary>
        private bool DoesFilteredCodeCoverageMatchExisting(FilePath filePath, CoverageMarker[] coverageMarkerCollection)
        {
            CoverageMarker[] existingFilteredMarkers;
            if (_filteredTestCoverage.TryGetValue(filePath, out existingFilteredMarkers) && existingFilteredMarkers.Length == coverageMarkerCollection.Length)
            {
                var isEquivalentToExisting = true;
                for (var i = 0; i < existingFilteredMarkers.Length; i++)
                {
                    if (!existingFilteredMarkers[i].IsEquivalentTo(coverageMarkerCollection[i]))
                    {
                        isEquivalentToExisting = false;
                        break;
                    }
                }

                if (isEquivalentToExisting)
                    return true;
            }

            _filteredTestCoverage[filePath] = coverageMarkerCollection;
            return false;
        }

        #endregion

        private void OnSystemEnabled(SystemEnabledEvent e)
        {
            _coverageEnabled = true;
        }

        #region Targeted Tests

        /// <summary>
        /// Requires _testsToCover to be non-null; its only caller checks that first.
        /// </summary>
        private bool IsTestTargeted(UITest e)
        {
            return _testsToCover.Contains(e.TestName);
        }

        #endregion

        #region Private Fields

        private readonly HashSet<FilePath> _trackedFilePaths = new HashSet<FilePath>();
        /// <summary>
        /// Last published marker array per file, used to suppress duplicate publications.
        /// </summary>
        private readonly Dictionary<FilePath, CoverageMarker[]> _filteredTestCoverage = new Dictionary<FilePath, CoverageMarker[]>();
        /// <summary>
        /// Covering tests of each file's last published coverage, read by the test-data pre-filter.
        /// </summary>
        private readonly Dictionary<FilePath, HashSet<TestName>> _filteredFileCoveringTests = new Dictionary<FilePath, HashSet<TestName>>();
        /// <summary>
        /// Null means no targeting; otherwise markers are built for these tests.
        /// </summary>
        private HashSet<TestName> _testsToCover;
        private bool _coverageEnabled;

        #endregion
    }

    /// <summary>
    /// A covered line whose index is valid for the code member version it was recorded against.
    /// </summary>
    public class CoveredLine
    {
        public CoveredLine(UICodeMember codeMember, int codeMemberVersion, int lineIndex, uint executionTime)
        {
            _codeMemberVersion = codeMemberVersion;
            this.UICodeMember = codeMember;
            this.LineIndex = lineIndex;
            this.ExecutionTime = executionTime;
        }

        public UICodeMember UICodeMember { get; private set; }

        public long ComparableLineIndex => ((long) UICodeMember.CodeMember.MappingId << 32) | LineIndex;

        public int LineIndex { get; private set; }

        /// <summary>
        /// Reading this property remaps LineIndex and the stored version in place before returning.
        /// </summary>
        public int MappedLineIndex
        {
            get
            {
                MapToLatestVersion();
                return LineIndex;
            }
        }

        public uint ExecutionTime { get; private set; }

        /// <summary>
        /// Remaps only when the member's current version is newer. On failure it logs, dumps
        /// versioning data and keeps the old index.
        /// </summary>
        public void MapToLatestVersion()
        {
            if (_codeMemberVersion < ((SnapshotComponentMember) UICodeMember.CodeMember).Version)
            {
                try
                {
                    LineIndex = UICodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(_codeMemberVersion, ((SnapshotComponentMember) UICodeMember.CodeMember).Version, LineIndex);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                    ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Detailed, "Failed to transform line data from version {0} -> {1} in file {2}", UICodeMember.FilePath, _codeMemberVersion, ((SnapshotComponentMember) UICodeMember.CodeMember).Version);
                    UICodeMember.CodeMember.LineTracker.DumpVersioningInformation();
                }

                // The version advances even after a failed remap, so the same transform is not
                // retried on the next call.
                _codeMemberVersion = ((SnapshotComponentMember) UICodeMember.CodeMember).Version;
            }
        }

        private int _codeMemberVersion;
    }

    /// <summary>
    /// Same version remapping as CoveredLine, applied to a stack entry's line. StackEntry itself is
    /// not updated, so its LineIndex can differ from this one after a remap.
    /// </summary>
    public class CoveredExceptionLine
    {
        public CoveredExceptionLine(UICodeMember codeMember, int codeMemberVersion, ExceptionStackEntry stackEntry)
        {
            _codeMemberVersion = codeMemberVersion;
            this.UICodeMember = codeMember;
            this.StackEntry = stackEntry;
            this.LineIndex = stackEntry.LineIndex;
        }

        public UICodeMember UICodeMember { get; private set; }

        public int LineIndex { get; private set; }

        public ExceptionStackEntry StackEntry { get; private set; }

        public void MapToLatestVersion()
        {
            if (_codeMemberVersion < ((SnapshotComponentMember) UICodeMember.CodeMember).Version)
            {
                try
                {
                    LineIndex = UICodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(_codeMemberVersion, ((SnapshotComponentMember) UICodeMember.CodeMember).Version, LineIndex);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Get<IErrorHandler>().LogException(ex);
                    ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Detailed, "Failed to transform line data from version {0} -> {1} in file {2}", UICodeMember.FilePath, _codeMemberVersion, ((SnapshotComponentMember) UICodeMember.CodeMember).Version);
                    UICodeMember.CodeMember.LineTracker.DumpVersioningInformation();
                }

                _codeMemberVersion = ((SnapshotComponentMember) UICodeMember.CodeMember).Version;
            }
        }

        private int _codeMemberVersion;
    }
}
