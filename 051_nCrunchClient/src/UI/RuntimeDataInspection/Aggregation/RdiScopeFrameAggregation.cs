/*
 * Combines the runtime data inspection scope frames of several tests into one flat sequence, laid
 * end to end in the order of the tests array, so that one aggregation index picks a single frame
 * from a single test. PerformAggregation or UpdateAggregation starts a pass, and checkState then
 * moves it forward each time it is called. It first asks every test's node for a filtered frame
 * count and waits for all the answers. It then maps the aggregation index to a test and a local
 * index, and fetches that frame or takes it from a cache. Finally it rewrites the frame's indexes
 * to aggregated values and gives the frame, or an error, to the presenter. Responses run through
 * QueuedActionHandler and are dropped once cancelled or when their sub-request id no longer
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.Model;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Containers;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Threading;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
	/// <summary>
	/// An instance is reused across passes: the frame cache and the last-provided fields survive
	/// PerformAggregation, while the selection and resolved frame are reset there.
	/// </summary>
	public class RdiScopeFrameAggregation
	{
		/// <summary>
		/// Frame fetched for the current selection; null tells checkState a frame still has to be
		/// resolved.
		/// </summary>
		private ResolvedScopeFrame _resolvedFrame;

		/// <summary>
		/// Names a frame by the test's RDI storage id and the index within that test's filtered
		/// frames, and serves as the cache key; Equals ignores the Test reference.
		/// </summary>
		private struct TestScopeFrameIndex
		{
			public readonly ModelTest Test;
			public readonly string RdiStorageId;
			public readonly uint ScopeFrameIndex;

			public TestScopeFrameIndex(ModelTest test, uint scopeFrameIndex)
			{
				Test = test;
				ScopeFrameIndex = scopeFrameIndex;
				// The storage id is read once here, so a key built before a re-run stays distinct
				// from one built after it.
				RdiStorageId = Test.ExecutionOutput.RdiStorageId;
			}

			public override bool Equals(object obj)
			{
				// A null nullable passed in arrives as null, so comparing with an empty
				// _lastProvidedTestScopeFrameIndex returns false.
				if (obj == null)
					return false;

				var other = (TestScopeFrameIndex) obj;
				return other.RdiStorageId == RdiStorageId && other.ScopeFrameIndex == ScopeFrameIndex;
			}

			/// <summary>
			/// Hashes the same two fields Equals compares, keeping equal keys in the same bucket.
			/// </summary>
			public override int GetHashCode()
			{
				return RdiStorageId.GetHashCode() ^ ScopeFrameIndex.GetHashCode();
			}

			public override string ToString()
			{
				return RdiStorageId + " / " + ScopeFrameIndex;
			}
		}

		private ProgressReporter _progressReporter;
		private RdiAggregatedTest[] _tests;
		private IRdiDataFramePresenter _framePresenter;
		/// <summary>
		/// Position in the concatenation of every counted test's filtered frames; tests with no
		/// FrameCount add nothing.
		/// </summary>
		private uint _aggregationScopeFrameIndex;
		/// <summary>
		/// Guid.Empty means no frame fetch is in flight; a response carrying any other id is
		/// ignored.
		/// </summary>
		private Guid _activeScopeFrameSubRequestId;
		private TestScopeFrameIndex? _selectedTestScopeFrameIndex;
		private SelectedDocumentLine _selectedLine;
		private ProgressTask _requestScopeFrameCountTask;
		private RdiDataPointFilter[] _filters;
		private bool _isCancelled;
		private string _frameRequestError;
		/// <summary>
		/// These four fields let provideSelectedScopeFrame tell a repeat of the last frame from a
		/// new one.
		/// </summary>
		private Guid _lastProvidedRequestId;
		private uint _lastProvidedFrameCount;
		private uint _lastProvidedFrameIndex;
		private TestScopeFrameIndex? _lastProvidedTestScopeFrameIndex;
		private RdiPersistentScopeFrameRequestData _frameRequestData;

		public RdiScopeFrameAggregation(RdiAggregatedTest[] tests, RdiDataPointFilter[] filters, SelectedDocumentLine selectedLine, IRdiDataFramePresenter framePresenter)
		{
			_tests = tests;
			_filters = filters;
			_selectedLine = selectedLine;
			_framePresenter = framePresenter;
			AggregatedTests = tests.Select(c => c.Test.TestName).ToHashSet();
		}

		private void aggregationRequestCancelled(RequestCancelledEvent e)
		{
			Cancel();
		}

		private void terminateAggregationRequests()
		{
			// Each id is cleared before the cancellation is published, so a late response fails
			// its id check and is discarded.
			foreach (var test in _tests
				.Where(t => t.FrameCountSubRequestId != Guid.Empty))
			{
				var identifier = test.FrameCountSubRequestId;
				test.FrameCountSubRequestId = Guid.Empty;
				EventRouter.Publish(new RequestCancelledEvent(identifier));
			}

			if (_activeScopeFrameSubRequestId != Guid.Empty)
			{
				var identifier2 = _activeScopeFrameSubRequestId;
				_activeScopeFrameSubRequestId = Guid.Empty;
				EventRouter.Publish(new RequestCancelledEvent(identifier2));
			}
		}

		/// <summary>
		/// Not cleared between passes, so reselecting a frame fetched earlier skips the node
		/// request.
		/// </summary>
		private readonly LightweightCache<TestScopeFrameIndex, CachedAggregatedRdiScopeFrame> _resolvedFramesByTestFrame = new LightweightCache<TestScopeFrameIndex, CachedAggregatedRdiScopeFrame>(20);

		public void PerformAggregation(ProgressReporter progressReporter, uint aggregationScopeFrameIndex, RdiPersistentScopeFrameRequestData frameRequestData)
		{
			// The reporter must track this same request, because cancellation is subscribed by
			// that request id.
			if (progressReporter != null && progressReporter.ProgressActivityId != frameRequestData.RequestId)
				throw new Exception("Request ID mismatch");

			if (_progressReporter != null && !_progressReporter.IsComplete)
			{
				_progressReporter.Complete();
			}

			_frameRequestData = frameRequestData;

			_progressReporter = progressReporter;
			_isCancelled = false;
			_aggregationScopeFrameIndex = aggregationScopeFrameIndex;
			// Clearing the selection makes requestSelectedScopeFrame resolve it again from the new
			// aggregation index.
			_selectedTestScopeFrameIndex = null;
			_resolvedFrame = null;
			_lastProvidedTestScopeFrameIndex = null;
			EventRouter.SubscribeTo<RequestCancelledEvent>(aggregationRequestCancelled, requestedForActivityId: _frameRequestData.RequestId);
			checkState();
		}

		/// <summary>
		/// True from PerformAggregation with a reporter until completeAggregation clears it.
		/// </summary>
		public bool IsInProgress => _progressReporter != null;

		public void Cancel()
		{
			_isCancelled = true;
			Logger.LogLine(LogVerbosity.Debug, "Scope frame aggregation cancelled");

			// Tests with neither a count nor an error never got an answer; they are logged for
			// diagnosis only.
			var testsWithMissingResults = _tests
				.Where(t => !t.FrameCount.HasValue && t.ErrorMessage == null)
				.ToArray();

			if (testsWithMissingResults.Length > 0)
			{
				Logger.LogLine(LogVerbosity.Debug, "No scope counts were returned for the following tests:");
				foreach (var test in testsWithMissingResults)
					Logger.LogLine(LogVerbosity.Debug, test.Test.FriendlyDisplayName.ToString());
			}

			terminateAggregationRequests();
			completeAggregation();
		}

		private void completeAggregation()
		{
			Logger.LogLine(LogVerbosity.Debug, "Scope frame aggregation "+_frameRequestData.RequestId+" completed");

			EventRouter.UnsubscribeFrom<RequestCancelledEvent>(aggregationRequestCancelled, _frameRequestData.RequestId);

			_progressReporter?.Complete();
			_progressReporter = null;
		}

		/// <summary>
		/// Unsubscribing first keeps the handler from being registered twice. Selection and
		/// resolved frame are kept, so only what InvalidateTest cleared gets fetched again.
		/// </summary>
		public void UpdateAggregation()
		{
			EventRouter.UnsubscribeFrom<RequestCancelledEvent>(aggregationRequestCancelled, _frameRequestData.RequestId);

			_isCancelled = false;

			EventRouter.SubscribeTo<RequestCancelledEvent>(aggregationRequestCancelled, requestedForActivityId: _frameRequestData.RequestId);
			checkState();
		}

		private void requestScopeFrameCounts(RdiAggregatedTest[] testsWithoutFrameCounts)
		{
			// The progress task is created once per pass. With 5 tests and 2 without counts, it
			// starts at 3 of 5.
			if (_progressReporter != null && _requestScopeFrameCountTask == null)
			{
				_requestScopeFrameCountTask = _progressReporter.BeginTask("Loading frame boundaries for " + _tests.Length + " test".PluraliseWhere(_tests.Length > 1), ProgressTaskReportingStyle.Percentage);
				_requestScopeFrameCountTask?.SetAllProgress(_tests.Length - testsWithoutFrameCounts.Length, _tests.Length);
			}

			// Tests run on other nodes are asked before local ones.
			testsWithoutFrameCounts
				.Where(t => t.Test.ExecutionOutput.ExecutedOnNode != GridNodeId.Local)
				.Do(t => requestScopeFrameCount(t));

			testsWithoutFrameCounts
				.Where(t => t.Test.ExecutionOutput.ExecutedOnNode == GridNodeId.Local)
				.Do(t => requestScopeFrameCount(t));
		}

		private void requestScopeFrameCount(RdiAggregatedTest aggregatedTest)
		{
			var test = aggregatedTest.Test;
			var subRequestId = Guid.NewGuid();
			// Stored before sending so the callback can tell whether this request is still
			// current.
			aggregatedTest.FrameCountSubRequestId = subRequestId;

			Logger.LogLine(LogVerbosity.Debug, "Requesting frame count from " + test.ExecutionOutput.ExecutedOnNode + " for test: " + test.FriendlyDisplayName);

			var expandedFilters = RdiDataPointFilterExpander.Expand(_filters, test);
			test.ExecutionOutput.GetRdiDataProvider().RequestScopeFrameCount(
				new RdiReadScopeFrameCountRequest(subRequestId, test.TestName, aggregatedTest.Scopes, expandedFilters, test.ExecutionOutput.RdiStorageId, test.ExecutionOutput.GetRdiStructuresByComponentMappingId()),
				test.ExecutionOutput.ExecutedOnNode,
				response => QueuedActionHandler.QueueCoreAction(() =>
				{
					// Superseded when InvalidateTest cleared the id or a newer request replaced
					// it.
					if (_isCancelled || aggregatedTest.FrameCountSubRequestId != subRequestId)
						return;

					aggregatedTest.FrameCountSubRequestId = Guid.Empty;

					if (response.ResultType == QueryResultType.Failure)
					{
						Logger.LogLine(LogVerbosity.Debug, "Failed to retrieve frame count from " + test.ExecutionOutput.ExecutedOnNode + " for test: " + test.TestName + "\r\nError: " + response.ErrorMessage);
						// A failed test keeps no count, so it drops out of the flat sequence and
						// addWarningsToFrame reports it.
						aggregatedTest.ErrorMessage = response.ErrorMessage;
					}
					else if (response.ResultType == QueryResultType.Success)
					{
						Logger.LogLine(LogVerbosity.Debug, "Frame count of " + response.Result.ScopeFrameCount + " received from " + test.ExecutionOutput.ExecutedOnNode + " for test: " + test.FriendlyDisplayName);
						aggregatedTest.FrameCount = response.Result.ScopeFrameCount;
						aggregatedTest.UnfilteredFrameCount = response.Result.UnfilteredFrameCount;
					}

					// Each answer re-runs checkState, which either waits for the rest or moves to
					// the frame fetch.
					checkState();
				}));
		}

		/// <summary>
		/// Adds the unfiltered counts of the preceding counted tests to the frame's own unfiltered
		/// index. With A (3 filtered, 10 unfiltered) and B (4, 7), index 5 passes A with a running
		/// total of 10 and a remainder of 2, then lands in B, giving 10 plus the frame's index. It
		/// throws when the index is past the end.
		/// </summary>
		private uint convertAggregationFrameIndexToUnfilteredFrameIndex(uint aggregationScopeFrameIndex, uint selectedFrameUnfilteredFrameIndex)
		{
			var currentScopeFrameIndex = aggregationScopeFrameIndex;
			var runningUnfilteredFrameIndex = 0u;

			foreach (var test in _tests)
			{
				if (!test.FrameCount.HasValue)
					continue;

				if (currentScopeFrameIndex < test.FrameCount.Value)
					return runningUnfilteredFrameIndex + selectedFrameUnfilteredFrameIndex;

				runningUnfilteredFrameIndex += test.UnfilteredFrameCount.Value;
				currentScopeFrameIndex -= test.FrameCount.Value;
			}

			throw new Exception("Unfiltered frame index could not be resolved");
		}

		/// <summary>
		/// With counts 3 and 4, index 5 passes the first test (5 ≥ 3) and resolves to the second
		/// test at local index 2. It returns null when the index is beyond the total.
		/// </summary>
		private TestScopeFrameIndex? tryResolveTestScopeFrameIndex(uint aggregationScopeFrameIndex)
		{
			var currentScopeFrameIndex = aggregationScopeFrameIndex;

			foreach (var test in _tests)
			{
				if (!test.FrameCount.HasValue)
					continue;

				if (currentScopeFrameIndex < test.FrameCount.Value)
					return new TestScopeFrameIndex(test.Test, currentScopeFrameIndex);

				currentScopeFrameIndex -= test.FrameCount.Value;
			}

			return null;
		}

		/// <summary>
		/// The inverse mapping: the sum of the earlier counts plus the local index, so the second
		/// test at local 2 gives 3 + 2 = 5. It returns null if the test has no count.
		/// </summary>
		private uint? tryResolveAggregationScopeFrameIndex(TestScopeFrameIndex testScopeFrameIndex)
		{
			var currentIndex = 0u;
			foreach (var test in _tests)
			{
				if (!test.FrameCount.HasValue)
					continue;

				if (test.Test == testScopeFrameIndex.Test)
					return currentIndex + testScopeFrameIndex.ScopeFrameIndex;

				currentIndex += test.FrameCount.Value;
			}

			return null;
		}

		private void requestSelectedScopeFrame()
		{
			_frameRequestError = null;
			// A total of zero means there is no frame to select; the error is presented in place
			// of a frame.
			if (_tests.Where(t => t.FrameCount.HasValue).Sum(t => t.FrameCount.Value) == 0)
			{
				_frameRequestError = "No data was available for the covering tests.  RDI Collection may be disabled or the tests may need to be re-run.";
				return;
			}

			// An existing selection is kept and the aggregation index is recomputed from it, so
			// the same frame stays selected even when other tests' counts change.
			if (!_selectedTestScopeFrameIndex.HasValue)
				_selectedTestScopeFrameIndex = tryResolveTestScopeFrameIndex(_aggregationScopeFrameIndex);
			else
				alignSelectedTestScopeFrameIndexWithAggregationChanges();

			if (!_selectedTestScopeFrameIndex.HasValue || !_selectedTestScopeFrameIndex.Value.Test.HasRun)
			{
				_frameRequestError = "The requested frame does not exist in the aggregated frameset";
				return;
			}

			// A cache hit returns with no fetch in flight, so checkState goes straight on to
			// presenting.
			var cachedScopeFrame = _resolvedFramesByTestFrame.TryGetCachedValue(_selectedTestScopeFrameIndex.Value);
			if (cachedScopeFrame != null)
			{
				_resolvedFrame = cachedScopeFrame.Frame;
				return;
			}

			var nodeId = _selectedTestScopeFrameIndex.Value.Test.ExecutionOutput.ExecutedOnNode;
			var aggregatedTest = _tests.First(t => t.Test == _selectedTestScopeFrameIndex.Value.Test);

			var subRequestId = _activeScopeFrameSubRequestId = Guid.NewGuid();
			// Captured so the response is cached under the key that was requested, even if the
			// selection moves meanwhile.
			var testScopeFrameIndex = _selectedTestScopeFrameIndex;

			_selectedTestScopeFrameIndex.Value.Test.ExecutionOutput.GetRdiDataProvider().RequestScopeFrame(
				new RdiReadScopeFrameRequest(
					subRequestId, 
					_selectedTestScopeFrameIndex.Value.Test.TestName, 
					aggregatedTest.Scopes,
					aggregatedTest.Filters,
					_selectedTestScopeFrameIndex.Value.Test.ExecutionOutput.RdiStorageId,
					_selectedTestScopeFrameIndex.Value.Test.ExecutionOutput.GetRdiStructuresByComponentMappingId(),
					new RdiRequestedScopeFrameIndex(RdiRequestedScopeFrameIndexKind.NearestFlatFilteredScopeFrameIndex, _selectedTestScopeFrameIndex.Value.ScopeFrameIndex),
					false),
				nodeId,
				response => QueuedActionHandler.QueueCoreAction(() =>
				{
					if (_isCancelled || subRequestId != _activeScopeFrameSubRequestId)
						return;

					_activeScopeFrameSubRequestId = Guid.Empty;

					if (response.ResultType == QueryResultType.Failure)
					{
						_frameRequestError = response.ErrorMessage;
					}
					else if (response.Result.FailureMessage != null)
					{
						_frameRequestError = response.Result.FailureMessage;
					}
					else if (response.ResultType == QueryResultType.Success)
					{
						_resolvedFrame = response.Result;
						_resolvedFramesByTestFrame.StoreCachedValue(testScopeFrameIndex.Value, new CachedAggregatedRdiScopeFrame(_resolvedFrame, testScopeFrameIndex.Value.Test));
					}

					checkState();
				}), _progressReporter
			);
		}

		/// <summary>
		/// Called by PerformAggregation, UpdateAggregation and every response. Each call runs the
		/// stages in order and stops at the first one still waiting.
		/// </summary>
		private void checkState()
		{
			var testsWithoutFrameCounts = _tests
				.Where(t => !t.FrameCountQueryPerformed);

			if (testsWithoutFrameCounts.Any())
			{
				requestScopeFrameCounts(testsWithoutFrameCounts.ToArray());
				return;
			}

			var outstandingRequests = _tests.Where(t => !t.FrameCountQueryIsComplete);
			if (outstandingRequests.Any())
			{
				// Progress is the number of finished tests: 5 tests with 2 outstanding gives 3.
				_requestScopeFrameCountTask?.SetCurrentProgress(_tests.Length - outstandingRequests.Count());
				return;
			}

			if (_requestScopeFrameCountTask?.IsComplete == false)
			{
				_requestScopeFrameCountTask.Complete();
				_requestScopeFrameCountTask = null;
			}

			if (_resolvedFrame == null && _activeScopeFrameSubRequestId == Guid.Empty)
			{
				requestSelectedScopeFrame();
				// Neither an error nor a frame means a fetch was just sent; its response will call
				// checkState again.
				if (_frameRequestError == null && _resolvedFrame == null)
					return;
			}

			if (_activeScopeFrameSubRequestId != Guid.Empty)
				return;

			// Completed before presenting, so the reporter and the cancellation subscription are
			// released on both the error and frame paths.
			completeAggregation();

			if (_frameRequestError != null)
			{
				_framePresenter.ProvideErrorFrame(_frameRequestError, _selectedTestScopeFrameIndex?.Test, _selectedLine, _frameRequestData.RequestId, _frameRequestData.ForUserInterface);
				return;
			}

			alignSelectedTestScopeFrameIndexWithAggregationChanges();

			// Both indexes start at the aggregation index; the unfiltered one is replaced just
			// below by its converted value.
			_resolvedFrame.FilteredFlatScopeFrameIndex = _resolvedFrame.UnfilteredFlatScopeFrameIndex = _aggregationScopeFrameIndex;
			_resolvedFrame.TotalFilteredFlatFrameCountForScope = (uint) _tests.Where(t => t.FrameCount.HasValue).Sum(t => t.FrameCount.Value);

			_resolvedFrame.UnfilteredFlatScopeFrameIndex = convertAggregationFrameIndexToUnfilteredFrameIndex(_aggregationScopeFrameIndex, _resolvedFrame.Frame.UnfilteredScopeFrameIndex);

			addWarningsToFrame(_resolvedFrame);

			provideSelectedScopeFrame(_resolvedFrame, _selectedTestScopeFrameIndex.Value);
		}

		/// <summary>
		/// Clamps the local index to the test's last frame: if the count drops to 4 while index 6
		/// is selected, it becomes 3. A test with no frames falls back to aggregation index 0,
		/// meaning the first counted test. The aggregation index is then rebuilt from the
		/// selection.
		/// </summary>
		private void alignSelectedTestScopeFrameIndexWithAggregationChanges()
		{
			var testFrameCount = _tests.First(t => t.Test == _selectedTestScopeFrameIndex.Value.Test).FrameCount ?? 0;
			if (testFrameCount <= _selectedTestScopeFrameIndex.Value.ScopeFrameIndex)
			{
				if (testFrameCount > 0)
				{
					_selectedTestScopeFrameIndex = new TestScopeFrameIndex(_selectedTestScopeFrameIndex.Value.Test, testFrameCount - 1);
				}
				else
				{
					_aggregationScopeFrameIndex = 0;
					_selectedTestScopeFrameIndex = tryResolveTestScopeFrameIndex(0);
					return;
				}
			}

			_aggregationScopeFrameIndex = tryResolveAggregationScopeFrameIndex(_selectedTestScopeFrameIndex.Value).Value;
		}

		/// <summary>
		/// For the same frame as last time, only an event with the new index and count is
		/// published, under the request id of the first presentation. Any other frame gets a full
		/// presentation.
		/// </summary>
		private void provideSelectedScopeFrame(ResolvedScopeFrame selectedFrame, TestScopeFrameIndex testScopeFrameIndex)
		{
			if (testScopeFrameIndex.Equals(_lastProvidedTestScopeFrameIndex))
			{
				if (selectedFrame.TotalFilteredFlatFrameCountForScope != _lastProvidedFrameCount || selectedFrame.FilteredFlatScopeFrameIndex != _lastProvidedFrameIndex)
				{
					_lastProvidedFrameCount = selectedFrame.TotalFilteredFlatFrameCountForScope;
					_lastProvidedFrameIndex = selectedFrame.FilteredFlatScopeFrameIndex;
					EventRouter.Publish(new RdiScopeFrameCountsUpdatedEvent(_lastProvidedRequestId, selectedFrame.FilteredFlatScopeFrameIndex, selectedFrame.TotalFilteredFlatFrameCountForScope));
				}

				return;
			}

			_lastProvidedFrameCount = selectedFrame.TotalFilteredFlatFrameCountForScope;
			_lastProvidedFrameIndex = selectedFrame.FilteredFlatScopeFrameIndex;
			_lastProvidedTestScopeFrameIndex = testScopeFrameIndex;
			_lastProvidedRequestId = _frameRequestData.RequestId;

			_framePresenter.ProvideScopeFrame(_frameRequestData, selectedFrame, _tests.Select(t => t.Test.TestName).ToArray(), _selectedLine,
				testScopeFrameIndex.Test, _filters, RdiScopeFrameIdentifier.Empty
			);

		}

		private void addWarningsToFrame(ResolvedScopeFrame frame)
		{
			// Warnings are appended to the frame's own message, one line per test that has an
			// error. If both are empty, the message is left unchanged.
			var sb = new StringBuilder(frame.Frame.WarningMessage);

			foreach (var test in _tests)
			{
				if (test.ErrorMessage != null)
					sb.AppendLine("Test '" + test.Test.FriendlyDisplayName + "' was excluded because of error: " + test.ErrorMessage);
			}

			if (sb.Length == 0)
				return;

			frame.Frame.WarningMessage = sb.ToString();
		}

		/// <summary>
		/// Clears the test's count and error so a later UpdateAggregation queries it again.
		/// Clearing the sub-request id makes any response already in flight be ignored. Unknown
		/// tests are skipped.
		/// </summary>
		public void InvalidateTest(TestName test)
		{
			var aggregatedTest = _tests.FirstOrDefault(t => t.Test.TestName == test);
			if (aggregatedTest == null)
				return;

			aggregatedTest.FrameCount = null;
			aggregatedTest.ErrorMessage = null;
			aggregatedTest.FrameCountSubRequestId = Guid.Empty;

			if (_selectedTestScopeFrameIndex.HasValue && _selectedTestScopeFrameIndex.Value.Test.TestName == test)
			{
				// Rebuilding the key re-reads the test's current storage id, so the cache misses
				// rather than returning the frame from before invalidation.
				_selectedTestScopeFrameIndex = new TestScopeFrameIndex(_selectedTestScopeFrameIndex.Value.Test, _selectedTestScopeFrameIndex.Value.ScopeFrameIndex);
				// Forgets any frame fetch in flight and the resolved frame, forcing checkState to
				// fetch the selected frame again.
				_activeScopeFrameSubRequestId = Guid.Empty;
				_resolvedFrame = null;
			}
		}

		/// <summary>
		/// Null until a selection has been resolved.
		/// </summary>
		public TestName SelectedTest => _selectedTestScopeFrameIndex?.Test.TestName;
		public HashSet<TestName> AggregatedTests { get; }
	}
}
