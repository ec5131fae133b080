/*
 * Answers runtime data inspection requests that arrive as EventRouter events. These include
 * loading one scope frame of a test, aggregating frames or data values across several tests,
 * counting a scope's entries, jumping to a scope's source line, and searching data point values.
 * Each handler resolves tests with getTest and rejects output recorded by another assembly
 * version. It maps the document line or frame identifier to requested scopes, builds a read
 * request and passes it to the test's RDI data provider. Asynchronous replies go to
 * RdiDataFramePresenter or are published as events. Caches keep resolved frames and aggregations,
 * and per test and scope the last frame index and filters, so reopening a scope restores where the
 * user was.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiDataPresenter
	{
		/// <summary>
		/// Maximum number of values a single-test data point search asks for. When the reply's
		/// total exceeds the values returned, the search result carries a limitation message and a
		/// truncated flag.
		/// </summary>
		public const int PresentableDataValueLimit = 10000;

		private const string _testNotFoundError = "Test log data not found.  Check collection settings";
		private const string _testRunInOldVersion = "Test logs are from an older version of NCrunch.  Please rerun your tests";
		private const string _scopeNotFoundError = "Scope not found";

		private const string _loadingRdiScopeFrame = "Loading RDI Scope Frame";
		private const string _aggregatingFrames = "Aggregating RDI Scope Frames";

		private readonly IModelDataStore _dataStore;
		private readonly PrimaryTestResolver _primaryTestResolver;
		private readonly RdiDataFramePresenter _framePresenter;

		/// <summary>
		/// Resolved frames keyed by the full read request, holding up to 100 entries. It is checked
		/// before the data provider is asked, and only successful replies are stored in it.
		/// </summary>
		private readonly LightweightCache<RdiReadScopeFrameRequest,ResolvedScopeFrame> _scopeFrameCache = new LightweightCache<RdiReadScopeFrameRequest, ResolvedScopeFrame>(100);
		/// <summary>
		/// Aggregations for user interface requests. It is kept apart from the non-UI cache below,
		/// so a background aggregation and a UI one with the same key never find, reuse or cancel
		/// each other.
		/// </summary>
		private readonly LightweightCache<RdiScopeFrameAggregationCacheKey,RdiScopeFrameAggregation> _scopeFrameAggregationCache = new LightweightCache<RdiScopeFrameAggregationCacheKey, RdiScopeFrameAggregation>(10);
		private readonly LightweightCache<RdiScopeFrameAggregationCacheKey,RdiScopeFrameAggregation> _nonUiScopeFrameAggregationCache = new LightweightCache<RdiScopeFrameAggregationCacheKey, RdiScopeFrameAggregation>(10);

		/// <summary>
		/// Data value aggregations across several tests. An entry is reused only once it reports
		/// itself complete.
		/// </summary>
		private readonly LightweightCache<RdiDataValueAggregationCacheKey, RdiDataValueAggregation> _dataValueAggregationCache = new LightweightCache<RdiDataValueAggregationCacheKey, RdiDataValueAggregation>(10);

		/// <summary>
		/// Last frame index shown per test and starting scope. It is written only for UI frames
		/// whose returned filtered index matches the requested one, and read when a scope is opened
		/// without an explicit index.
		/// </summary>
		private readonly LightweightCache<RdiTestScope, uint?> _lastRequestedScopeFrameIndexByScope = new LightweightCache<RdiTestScope, uint?>(1000);
		/// <summary>
		/// Last filters applied per test and starting scope. They are written alongside the frame
		/// index and reused when a request carries no filters of its own.
		/// </summary>
		private readonly LightweightCache<RdiTestScope, RdiDataPointFilter[]> _lastFiltersAppliedToScope = new LightweightCache<RdiTestScope, RdiDataPointFilter[]>(1000);

		/// <summary>
		/// Takes the data store from ServiceLocator, so the store must be registered before
		/// construction. From here on, every matching published event reaches the handlers below.
		/// </summary>
		public RdiDataPresenter()
		{
			_dataStore = ServiceLocator.Get<IModelDataStore>();
			_primaryTestResolver = new PrimaryTestResolver();
			_framePresenter = new RdiDataFramePresenter();

			EventRouter.SubscribeTo<RdiScopeFrameRequestedEvent>(scopeViewRequested);
			EventRouter.SubscribeTo<RdiScopeFrameAggregationRequestedEvent>(scopeFrameAggregationRequested);
			EventRouter.SubscribeTo<RdiScopeEntryCountRequestedEvent>(getScopeEntryCountForTest);
			EventRouter.SubscribeTo<NavigateToRdiScopeFrameRequestedEvent>(navigateToScopeFrame);
			EventRouter.SubscribeTo<RdiDataPointSearchRequestedEvent>(dataPointValuesRequested);
			EventRouter.SubscribeTo<RdiScopeFrameRefreshRequestedEvent>(scopeFrameRefreshRequested);
		}

		/// <summary>
		/// Returns null unless the test exists, has run and has an RDI storage id. Every handler
		/// treats null as "test log data not found".
		/// </summary>
		private ModelTest getTest(TestName testName)
		{
			var test = _dataStore.GetTest(testName);
			if (test == null || !test.HasRun || test.ExecutionOutput.RdiStorageId == null)
				return null;
			return test;
		}

		/// <summary>
		/// Opens a frame from an identifier taken from another frame. It moves the editor to the
		/// scope's first line, then loads the frame with remembered filters and filter reset
		/// allowed.
		/// </summary>
		private void navigateToScopeFrame(NavigateToRdiScopeFrameRequestedEvent e)
		{
			QueuedActionHandler.QueueCoreActionViaUI(() =>
			{
				var test = getTest(e.Test);
				if (test == null)
				{
					_framePresenter.ProvideErrorFrame(_testNotFoundError, null, null, default, true);
					return;
				}
				// Output is usable only when it was recorded by exactly the loaded version of the
				// assembly that defines TestExecutionOutput; any difference yields the rerun
				// message.
				if (test.ExecutionOutput.ExecutedOnNCrunchVersion != typeof(TestExecutionOutput).Assembly.GetName().Version)
				{
					_framePresenter.ProvideErrorFrame(_testRunInOldVersion, null, null, default, true);
					return;
				}

				// As in scopeViewRequested, the transient id is validated first, so a stale
				// identifier gives an error instead of an exception.
				var structure = test.ExecutionOutput.RdiStructuresByComponent.Values.FirstOrDefault(c => c != null && c.ComponentMappingId == e.FrameIdentifier.ComponentMappingId);
				// A missing component structure or a stale transient id both end in the
				// scope-not-found frame, before GetElementByTransientId is called.
				if (structure == null || !structure.StartingScopes.IsValidTransientId(e.FrameIdentifier.ScopeTransientId))
				{
					_framePresenter.ProvideErrorFrame(_scopeNotFoundError, null, null, default, true);
					return;
				}
				var startingScope = structure.StartingScopes.GetElementByTransientId(e.FrameIdentifier.ScopeTransientId);
				var scopeStartLine = _dataStore.CoverageDatabase.GetStartingSourceLineOfScope(startingScope.DurableId);

				if (!scopeStartLine.HasValue)
				{
					_framePresenter.ProvideErrorFrame(_scopeNotFoundError, null, null, default, true);
					return;
				}

				var documentPath = scopeStartLine.Value.Member.FilePath;
				// The editor jump is given the scope's line index plus one, while the progress
				// event below gets the raw index. For example, a scope starting at index 41 jumps
				// to 42 and reports 41.
				var documentLineIndex = scopeStartLine.Value.LineIndex + 1;

				// Both events are published before the frame is requested, so the editor is
				// already on the scope's line when the frame arrives.
				EventRouter.Publish(new JumpToDocumentLineRequestedEvent(documentPath, documentLineIndex));
				EventRouter.Publish(new NavigateToRdiScopeInProgressEvent(documentPath, e.ProgressActivityId, scopeStartLine.Value.LineIndex));

				// Passing null lets the filters last used on this scope be restored, falling back
				// to none.
				var activeFilters = identifyPreferredFilters(test.TestName, new[] { startingScope.DurableId }, null);
				provideFrameUsingScopeFrameIdentifier(e.FrameIdentifier, test, new SelectedDocumentLine(documentPath, documentLineIndex), structure, startingScope, e.ProgressActivityId, activeFilters, e.NavigationOrigin, true);
			});
		}

		/// <summary>
		/// Builds a read request for one known starting scope, with the identifier's index treated
		/// as a filtered frame index rather than a flat one. The code member must belong to the
		/// same component as the snapshot's structure, otherwise the scope-not-found frame is
		/// shown.
		/// </summary>
		private void provideFrameUsingScopeFrameIdentifier(RdiScopeFrameIdentifier identifier, ModelTest test, SelectedDocumentLine selectedLine, RdiComponentStructure structure, RdiScope startingScope, Guid progressActivityId, RdiDataPointFilter[] activeFilters, RdiScopeFrameIdentifier navigationOrigin, bool allowFilterReset, bool forUserInterface = true)
		{
			// Callers take structure from this same dictionary's values, so First finds the
			// matching key.
			var snapshotComponentUniqueName = test.ExecutionOutput.RdiStructuresByComponent.First(kv => kv.Value != null && kv.Value.ComponentMappingId == structure.ComponentMappingId).Key;
			var codeMember = _dataStore.GetCodeMembersByFilePath(selectedLine.DocumentFilePath).FirstOrDefault(m => m.Component.UniqueName == snapshotComponentUniqueName);
			if (codeMember == null)
			{
				_framePresenter.ProvideErrorFrame(_scopeNotFoundError, test, selectedLine, progressActivityId, forUserInterface);
				return;
			}

			// Filters are expanded against this particular test. The persistent data keeps the
			// unexpanded filters, so a later refresh expands them again against the current run.
			var expandedFilters = RdiDataPointFilterExpander.Expand(activeFilters, test);

			var readRequest = new RdiReadScopeFrameRequest(progressActivityId, test.TestName, new[] { new RdiRequestedScope(structure.ComponentUniqueName, codeMember.Id, startingScope.DurableId) }, expandedFilters, test.ExecutionOutput.RdiStorageId, test.ExecutionOutput.GetRdiStructuresByComponentMappingId(), new RdiRequestedScopeFrameIndex(RdiRequestedScopeFrameIndexKind.Filtered, identifier.ScopeFrameIndex), allowFilterReset);
			var persistentData = RdiPersistentScopeFrameRequestData.CreateForNormalRequest(progressActivityId, test.TestName, selectedLine, readRequest.RequestedScopes, activeFilters, navigationOrigin, identifier.ScopeFrameIndex, forUserInterface);

			var progressReporter = new ProgressReporter(ProgressActivityType.Inline, progressActivityId, _loadingRdiScopeFrame, 200);

			requestScopeFrame(readRequest, test, persistentData, progressReporter);
		}

		/// <summary>
		/// UI requests are queued through the UI action queue; other requests run at once on the
		/// calling thread.
		/// </summary>
		private static void dispatchFrameRequest(bool forUserInterface, Action request)
		{
			if (forUserInterface)
				QueuedActionHandler.QueueCoreActionViaUI(request);
			else
				request();
		}

		private void scopeFrameAggregationRequested(RdiScopeFrameAggregationRequestedEvent e)
		{
			dispatchFrameRequest(e.ForUserInterface, () =>
			{
				// Tests that are missing or lack RDI data are dropped. Sorting gives one fixed
				// order for a given set of tests before the array goes into the cache key.
				var tests = e.TestsToAggregate.OrderBy(t => t).Select(t => getTest(t)).WhereNotNull().ToArray();

				if (tests.Length == 0)
				{
					_framePresenter.ProvideErrorFrame(_testNotFoundError, null, e.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
					return;
				}

				if (tests.Any(t => t.ExecutionOutput.ExecutedOnNCrunchVersion != typeof(TestExecutionOutput).Assembly.GetName().Version))
				{
					_framePresenter.ProvideErrorFrame(_testRunInOldVersion, null, e.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
					return;
				}

				var progressReporter = new ProgressReporter(ProgressActivityType.Inline, e.ProgressActivityId, _aggregatingFrames);

				var cacheKey = new RdiScopeFrameAggregationCacheKey(tests, e.FilteredValues, e.SelectedLine);
				var cache = e.ForUserInterface ? _scopeFrameAggregationCache : _nonUiScopeFrameAggregationCache;

				// An aggregation found in progress means the same request came again while
				// running. It is removed and cancelled, and this request ends without producing a
				// frame.
				var aggregation = cache.TryGetCachedValue(cacheKey);

				if (aggregation != null && aggregation.IsInProgress)
				{
					cache.RemoveCachedValue(cacheKey);
					aggregation.Cancel();
					return;
				}

				// Only tests with at least one scope open on the selected line take part. If none
				// qualify, the progress is completed and the scope-not-found frame is shown.
				if (aggregation == null)
				{
					var filteredTests = new List<RdiAggregatedTest>();
					using (progressReporter.BeginTask("Identifying scopes"))
					{

						foreach (var test in tests)
						{
							var scopes = findApplicableScopes(e.SelectedLine, test, e.RequestedScopeHint).ToArray();

							if (scopes.Length == 0)
								continue;

							var expandedFilters = RdiDataPointFilterExpander.Expand(e.FilteredValues, test);
							filteredTests.Add(new RdiAggregatedTest(test, scopes, expandedFilters));
						}
					}

					if (filteredTests.Count == 0)
					{
						progressReporter.Complete();
						_framePresenter.ProvideErrorFrame(_scopeNotFoundError, null, e.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
						return;
					}


					// The aggregation is cached before PerformAggregation runs, so a repeat
					// request during the run reaches the cancel branch above.
					aggregation = new RdiScopeFrameAggregation(filteredTests.ToArray(), e.FilteredValues, e.SelectedLine, _framePresenter);
					cache.StoreCachedValue(cacheKey, aggregation);
				}

				// Persistent data is rebuilt for every request, including reuse of a finished
				// cached aggregation, so the requested frame index and UI flag are current.
				var persistentData = RdiPersistentScopeFrameRequestData.CreateForAggregation(e.ProgressActivityId, e.SelectedLine, e.FilteredValues, e.AggregationScopeFrameIndex, aggregation, e.ForUserInterface);
				aggregation.PerformAggregation(progressReporter, e.AggregationScopeFrameIndex, persistentData);
			});

		}

		public List<RdiRequestedScope> findApplicableScopes(SelectedDocumentLine documentLine, ModelTest test, RdiScopeDurableId requestedScopeHint)
		{
			// The set drops duplicate scope and line pairs.
			var allContainingScopesByComponentMember = new HashSet<RdiRequestedScopeWithLineIndex>();

			var dataStore = ServiceLocator.Get<IModelDataStore>();

			var documentCodeMembers = dataStore.GetCodeMembersByFilePath(documentLine.DocumentFilePath);

			foreach (var codeMember in documentCodeMembers)
			{
				// Members whose component has no RDI structure in this test's output are skipped.
				var structure = test.ExecutionOutput.RdiStructuresByComponent.TryGet(codeMember.Component.UniqueName);
				if (structure == null)
					continue;

				var lineIndex = documentLine.LineIndex;

				// A selected line outside the member's line range cannot be inside any of its
				// scopes.
				if (lineIndex < 0 || lineIndex >= dataStore.CoverageDatabase.GetLineCountForCodeMember(codeMember))
					continue;

				var scopesContainingLine = new List<RdiScopeDurableId>(16);
				for (var scopeSearchLineIndex = 0; scopeSearchLineIndex <= lineIndex; scopeSearchLineIndex++)
				{
					var startingScopes = dataStore.CoverageDatabase.GetScopesStartingOnMemberLine(codeMember, scopeSearchLineIndex);
					foreach (var scope in startingScopes)
						if (scope.IsOuterScope)
							scopesContainingLine.Add(scope.DurableId);

					// This check runs after scopes starting on the selected line are added but
					// before scopes ending on it are removed, so both still count as containing
					// it.
					if (scopeSearchLineIndex == lineIndex && scopesContainingLine.Count > 0)
					{
						// LastOrDefault returns the hint itself when it is open. If the result
						// still equals Empty, the most recently opened scope is used.
						var by = RdiScopeDurableId.Empty;
						if (requestedScopeHint != RdiScopeDurableId.Empty)
							by = scopesContainingLine.LastOrDefault(s => s == requestedScopeHint);
						if (by == RdiScopeDurableId.Empty)
							by = scopesContainingLine.Last();
						allContainingScopesByComponentMember.Add(new RdiRequestedScopeWithLineIndex(new RdiRequestedScope(structure.ComponentUniqueName, codeMember.Id, by), lineIndex));
						break;
					}

					var endingScopes = dataStore.CoverageDatabase.GetScopesEndingOnMemberLine(codeMember, scopeSearchLineIndex);
					foreach (var scope in endingScopes)
						if (scope.IsOuterScope)
							scopesContainingLine.Remove(scope.DurableId);
				}
			}

			var requestedScopeLineIndexes = allContainingScopesByComponentMember.ToList();
			stripIrrelevantScopes(requestedScopeLineIndexes, documentLine.LineIndex);

			return requestedScopeLineIndexes
				.Select(s => s.Scope)
				.ToList();
		}

		/// <summary>
		/// Keeps only the entries whose line index equals that of the entry nearest the selected
		/// line. On a tie the first entry found wins, because the comparison is strict. An empty
		/// list is left unchanged.
		/// </summary>
		private void stripIrrelevantScopes(List<RdiRequestedScopeWithLineIndex> requestedScopeLineIndexes, int selectedLineIndex)
		{
			var bestScopeDistance = int.MaxValue;
			RdiRequestedScopeWithLineIndex bestScope = null;
			// Purge scopes that aren't closest to the scope of the selected line
			foreach (var scopeLineIndex in requestedScopeLineIndexes)
			{
				var distance = Math.Abs(scopeLineIndex.LineIndex - selectedLineIndex);
				if (distance < bestScopeDistance)
				{
					bestScope = scopeLineIndex;
					bestScopeDistance = distance;
				}
			}

			if (bestScope == null)
				return;

			requestedScopeLineIndexes.RemoveAll(s => !(s.LineIndex == bestScope.LineIndex));
		}

		/// <summary>
		/// Loads one frame. With several tests, the primary resolver picks among those found;
		/// otherwise the first test is used. A frame identifier skips the scope search. Without
		/// one, scopes are found from the selected line, and the remembered index and filters fill
		/// in whatever the event leaves unset.
		/// </summary>
		private void scopeViewRequested(RdiScopeFrameRequestedEvent e)
		{
			dispatchFrameRequest(e.ForUserInterface, () =>
			{
				ModelTest test;
				if (e.Identifier.Tests.Length > 1)
					test = _primaryTestResolver.SelectPrimaryTest(e.Identifier.Tests.Select(getTest).WhereNotNull().ToArray()).Test;
				else
					test = getTest(e.Identifier.Tests[0]);

				if (test == null)
				{
					_framePresenter.ProvideErrorFrame(_testNotFoundError, null, e.Identifier.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
					return;
				}

				if (test.ExecutionOutput.ExecutedOnNCrunchVersion != typeof(TestExecutionOutput).Assembly.GetName().Version)
				{
					_framePresenter.ProvideErrorFrame(_testRunInOldVersion, null, e.Identifier.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
					return;
				}

				// On this path, filters default to none rather than remembered ones, and filter
				// reset is not allowed.
				if (!e.FrameIdentifier.IsNull())
				{
					// A frame identifier is provided as well.  We can use this to bypass any scope querying and get
					// straight to the meat

					var structure = test.ExecutionOutput.RdiStructuresByComponent.Values.FirstOrDefault(s => s != null && s.ComponentMappingId == e.FrameIdentifier.ComponentMappingId);

					if (structure == null || !structure.StartingScopes.IsValidTransientId(e.FrameIdentifier.ScopeTransientId))
					{
						_framePresenter.ProvideErrorFrame(_scopeNotFoundError, test, e.Identifier.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
						return;
					}

					var startingScope = structure.StartingScopes.GetElementByTransientId(e.FrameIdentifier.ScopeTransientId);
					provideFrameUsingScopeFrameIdentifier(e.FrameIdentifier, test, e.Identifier.SelectedLine, structure, startingScope, e.ProgressActivityId, e.ActiveFilters ?? Empty<RdiDataPointFilter>.Array, e.NavigationOriginFrame, false, e.ForUserInterface);
					return;
				}

				var progressReporter = new ProgressReporter(ProgressActivityType.Inline, e.ProgressActivityId, _loadingRdiScopeFrame);

				List<RdiRequestedScope> requestedScopes = null;

				using (progressReporter.BeginTask("Obtaining scope"))
					requestedScopes = findApplicableScopes(e.Identifier.SelectedLine, test, e.RequestedScopeHint);

				if (requestedScopes.Count == 0)
				{
					progressReporter.Complete();
					_framePresenter.ProvideErrorFrame(_scopeNotFoundError, test, e.Identifier.SelectedLine, e.ProgressActivityId, e.ForUserInterface);
					return;
				}

				// uint.MaxValue in the event means no index was requested.
				var preferredFlatScopeFrameIndex = identifyPreferredFlatScopeFrameIndex(test.TestName, requestedScopes, e.Identifier.FlatScopeFrameIndex);
				var preferredActiveFilters = identifyPreferredFilters(test.TestName, requestedScopes.Select(s=>s.StartingScopeId), e.ActiveFilters);
				requestFrameUsingPersistentData(RdiPersistentScopeFrameRequestData.CreateForNormalRequest(e.ProgressActivityId, test.TestName, e.Identifier.SelectedLine, requestedScopes.ToArray(), preferredActiveFilters, e.NavigationOriginFrame, preferredFlatScopeFrameIndex, e.ForUserInterface), progressReporter);
			});
		}

		/// <summary>
		/// Explicit filters win, even when they are an empty array. Otherwise the first scope, in
		/// request order, with remembered filters supplies them; failing that, there are none.
		/// </summary>
		private RdiDataPointFilter[] identifyPreferredFilters(TestName test, IEnumerable<RdiScopeDurableId> requestedScopes, RdiDataPointFilter[] activeFilters)
		{
			if (activeFilters != null)
				return activeFilters;
			foreach (var scopeId in requestedScopes)
			{
				var filters = _lastFiltersAppliedToScope.TryGetCachedValue(new RdiTestScope(test, scopeId));
				if (filters != null)
					return filters;
			}
			return Empty<RdiDataPointFilter>.Array;
		}

		/// <summary>
		/// Returns the requested index unless it is the uint.MaxValue sentinel. Otherwise it uses
		/// the first remembered index among the scopes, or 0. For example, a sentinel with a
		/// remembered index of 7 gives 7.
		/// </summary>
		private uint identifyPreferredFlatScopeFrameIndex(TestName test, List<RdiRequestedScope> requestedScopes, uint flatScopeFrameIndex)
		{
			if (flatScopeFrameIndex != uint.MaxValue)
				return flatScopeFrameIndex;
			foreach (var scope in requestedScopes)
			{
				var frameIndex = _lastRequestedScopeFrameIndexByScope.TryGetCachedValue(new RdiTestScope(test, scope.StartingScopeId));
				if (frameIndex.HasValue)
					return frameIndex.Value;
			}
			return 0;
		}

		/// <summary>
		/// Resolves the test again by name, so a refresh reads the latest run's output. The index
		/// is treated as flat and filter reset is off.
		/// </summary>
		private void requestFrameUsingPersistentData(RdiPersistentScopeFrameRequestData requestData, ProgressReporter progressReporter)
		{
			var test = getTest(requestData.Test);
			if (test == null || !test.HasRun)
			{
				_framePresenter.ProvideErrorFrame(_testNotFoundError, null, requestData.DocumentLine, requestData.RequestId, requestData.ForUserInterface);
				return;
			}

			var expandedFilters = RdiDataPointFilterExpander.Expand(requestData.ActiveFilters, test);
			var structuresByComponentMappingId = test.ExecutionOutput.GetRdiStructuresByComponentMappingId();

			var readRequest = new RdiReadScopeFrameRequest(requestData.RequestId, test.TestName, requestData.RequestedScopes, expandedFilters, test.ExecutionOutput.RdiStorageId, structuresByComponentMappingId, new RdiRequestedScopeFrameIndex(RdiRequestedScopeFrameIndexKind.Flat, requestData.FrameIndex), false);

			requestScopeFrame(readRequest, test, requestData, progressReporter);
		}

		/// <summary>
		/// A null reporter marks a refresh. The frame is then shown with the persistent filters as
		/// they stand, and nothing is remembered. Otherwise the frame index and filters are
		/// remembered for UI requests whose returned frame landed on the requested index.
		/// </summary>
		private void alignAndProvideScopeFrame(RdiPersistentScopeFrameRequestData persistentData, ResolvedScopeFrame frame, ProgressReporter progressReporter, ModelTest test)
		{
			if (progressReporter == null)
			{
				_framePresenter.ProvideScopeFrame(persistentData, frame, null, persistentData.DocumentLine, test, persistentData.ActiveFilters, persistentData.NavigationOrigin);
				return;
			}

			if (persistentData.ForUserInterface && frame.Frame != null)
			{
				if (frame.FilteredFlatScopeFrameIndex == persistentData.FrameIndex)
				{
					_lastRequestedScopeFrameIndexByScope.RemoveCachedValue(new RdiTestScope(test.TestName, frame.Frame.Scope.DurableId));
					_lastRequestedScopeFrameIndexByScope.StoreCachedValue(new RdiTestScope(test.TestName, frame.Frame.Scope.DurableId), persistentData.FrameIndex);
					_lastFiltersAppliedToScope.RemoveCachedValue(new RdiTestScope(test.TestName, frame.Frame.Scope.DurableId));
					_lastFiltersAppliedToScope.StoreCachedValue(new RdiTestScope(test.TestName, frame.Frame.Scope.DurableId), persistentData.ActiveFilters);
				}
			}

			// When the reader reports no filters applied, the presenter is told so, and the
			// display matches the frame that was actually returned.
			var appliedFilters = frame.NoFiltersApplied ? Empty<RdiDataPointFilter>.Array : persistentData.ActiveFilters;

			using (progressReporter.BeginTask("Aligning frame with visual context"))
				_framePresenter.ProvideScopeFrame(persistentData, frame, null, persistentData.DocumentLine, test, appliedFilters, persistentData.NavigationOrigin);
		}

		/// <summary>
		/// Serves the frame from the cache synchronously when possible. Otherwise it asks the data
		/// provider on the node that ran the test and handles the reply on the core action queue. A
		/// cancelled reporter stops the work both before the request and when the reply arrives.
		/// </summary>
		private void requestScopeFrame(RdiReadScopeFrameRequest request, ModelTest test, RdiPersistentScopeFrameRequestData persistentData, ProgressReporter progressReporter)
		{
			// A null reporter comes from a refresh and can never be cancelled.
			if (progressReporter != null && progressReporter.IsCancelled)
				return;

			var cachedResult = _scopeFrameCache.TryGetCachedValue(request);
			if (cachedResult != null)
			{
				alignAndProvideScopeFrame(persistentData, cachedResult, progressReporter, test);
				progressReporter?.Complete();
				return;
			}

			var dataProvider = test.ExecutionOutput.GetRdiDataProvider();

			dataProvider
				.RequestScopeFrame(request, test.ExecutionOutput.ExecutedOnNode, scopeFrameResponse =>
				{
					QueuedActionHandler.QueueCoreAction(() =>
					{
						if (progressReporter != null && progressReporter.IsCancelled)
							return;

						if (scopeFrameResponse.ResultType == QueryResultType.Error)
							_framePresenter.ProvideErrorFrame(scopeFrameResponse.ErrorMessage, test, persistentData.DocumentLine, persistentData.RequestId, persistentData.ForUserInterface);
						else if (scopeFrameResponse.ResultType == QueryResultType.Success)
						{
							alignAndProvideScopeFrame(persistentData, scopeFrameResponse.Result, progressReporter, test);
							// Only successful results are cached, after they are presented; errors
							// are shown but not stored.
							_scopeFrameCache.StoreCachedValue(request, scopeFrameResponse.Result);
						}

						// The reporter is completed for every result type, including any that is
						// neither error nor success.
						progressReporter?.Complete();
					});
				}, progressReporter);
		}

		/// <summary>
		/// Non-aggregated frames are re-requested without a reporter. Aggregations update
		/// themselves from their own state.
		/// </summary>
		private void scopeFrameRefreshRequested(RdiScopeFrameRefreshRequestedEvent e)
		{
			if (e.PersistentRequestData.Aggregation == null)
				requestFrameUsingPersistentData(e.PersistentRequestData, null);
			else
				e.PersistentRequestData.Aggregation.UpdateAggregation();
		}

		/// <summary>
		/// Counts entries of one scope across the file's code members, with no filters. It
		/// publishes 0 when the test is missing or no member belongs to a component with an RDI
		/// structure.
		/// </summary>
		private void getScopeEntryCountForTest(RdiScopeEntryCountRequestedEvent e)
		{
			var test = getTest(e.Test);
			if (test == null)
			{
				EventRouter.Publish(new RdiScopeEntryCountProvidedEvent(0));
				return;
			}

			var requestedScopes = new List<RdiRequestedScope>();
			var codeMembers = _dataStore.GetCodeMembersByFilePath(e.DocumentFilePath);
			foreach (var codeMember in codeMembers)
			{
				var structure = test.ExecutionOutput.RdiStructuresByComponent.TryGet(codeMember.Component.UniqueName);

				if (structure == null)
					continue;

				requestedScopes.Add(new RdiRequestedScope(structure.ComponentUniqueName, codeMember.Id, e.ScopeId));
			}

			if (requestedScopes.Count == 0)
			{
				EventRouter.Publish(new RdiScopeEntryCountProvidedEvent(0));
				return;
			}

			// A fresh Guid serves as the request id because this count is not tied to any progress
			// activity.
			var readRequest = new RdiReadScopeFrameCountRequest(Guid.NewGuid(), test.TestName, requestedScopes.ToArray(), new RdiDataPointExpandedFilter[0], test.ExecutionOutput.RdiStorageId, test.ExecutionOutput.GetRdiStructuresByComponentMappingId());

			var dataProvider = test.ExecutionOutput.GetRdiDataProvider();

			dataProvider.RequestScopeFrameCount(readRequest, test.ExecutionOutput.ExecutedOnNode, scopeEntryCount =>
			{
				EventRouter.Publish(new RdiScopeEntryCountProvidedEvent(scopeEntryCount.Result.ScopeFrameCount));
			});
		}

		/// <summary>
		/// A search over several tests goes to aggregation. Otherwise one test is read, up to
		/// PresentableDataValueLimit values, and a result or error event is published.
		/// </summary>
		private void dataPointValuesRequested(RdiDataPointSearchRequestedEvent e)
		{
			if (e.Tests.Length > 1)
			{
				performDataPointValueAggregation(e);
				return;
			}

			// The first filter's data point labels every reply, so at least one filter is
			// required.
			var primaryFilterDataPoint = e.Filters[0].DataPoint;

			var test = getTest(e.Tests[0]);

			if (test == null)
			{
				EventRouter.Publish(new RdiDataPointSearchProvidedEvent(primaryFilterDataPoint, null, "Test not found", false, e.ProgressActivityId));
				return;
			}

			var progressReporter = new ProgressReporter(ProgressActivityType.RdiSearch, e.ProgressActivityId, "Loading RDI data");

			var expandedFilters = RdiDataPointFilterExpander.Expand(e.Filters, test);
			// Deduplication comes from the event when it states a preference, else from the client
			// setting.
			var readRequest = new RdiReadDataValuesRequest(e.ProgressActivityId, test.TestName, expandedFilters, test.ExecutionOutput.RdiStorageId, test.ExecutionOutput.GetRdiStructuresByComponentMappingId(), e.HasDeduplicationPreference ? e.DeduplicateValues : ServiceLocator.Get<ClientSettings>().RdiDeduplicateSearchValues.Get(), PresentableDataValueLimit);
			var dataProvider = test.ExecutionOutput.GetRdiDataProvider();

			dataProvider.RequestDataPointValues(readRequest, test.ExecutionOutput.ExecutedOnNode, dataValueResponse =>
			{
				if (dataValueResponse.ResultType == QueryResultType.Error)
					EventRouter.Publish(new RdiDataPointSearchProvidedEvent(primaryFilterDataPoint, null, dataValueResponse.ErrorMessage, false, e.ProgressActivityId));
				else if (dataValueResponse.ResultType == QueryResultType.Success)
				{
					string limitationMessage = null;
					// The limit message takes precedence. For example, 25000 total against 10000
					// returned gives the limit text and a truncated flag; unsearchable frames are
					// reported only when nothing was cut off.
					if (dataValueResponse.Result.TotalDataValuesExcludingLimit > dataValueResponse.Result.DataValues.Count)
						limitationMessage = "There are " + dataValueResponse.Result.TotalDataValuesExcludingLimit + " values for this data point.  Visible result has been limited to the first " + PresentableDataValueLimit + " items.  Use the search option to access the rest\r\n";
					else if (dataValueResponse.Result.UnsearchableFrames > 0)
						limitationMessage = dataValueResponse.Result.UnsearchableFrames + " frames could not be searched because the underlying test exceeded the data limit for this scope";
					EventRouter.Publish(new RdiDataPointSearchProvidedEvent(primaryFilterDataPoint, dataValueResponse.Result.DataValues, limitationMessage, dataValueResponse.Result.TotalDataValuesExcludingLimit > dataValueResponse.Result.DataValues.Count, e.ProgressActivityId));
				}
				// Completed after errors, successes and any other result type.
				progressReporter.Complete();
			}, progressReporter);
		}

		/// <summary>
		/// Aggregates values across the found tests, sorted into a fixed order. The cache key
		/// includes the deduplication choice, so toggling it never reuses the other result.
		/// </summary>
		private void performDataPointValueAggregation(RdiDataPointSearchRequestedEvent e)
		{
			var primaryFilterDataPoint = e.Filters[0].DataPoint;

			var tests = e.Tests.OrderBy(t => t).Select(t => getTest(t)).WhereNotNull().ToArray();

			if (tests.Length == 0)
			{
				EventRouter.Publish(new RdiDataPointSearchProvidedEvent(primaryFilterDataPoint, null, "Tests not found", false, e.ProgressActivityId));
				return;
			}

			var deduplicateValues = e.HasDeduplicationPreference ? e.DeduplicateValues : ServiceLocator.Get<ClientSettings>().RdiDeduplicateSearchValues.Get();

			var cacheKey = new RdiDataValueAggregationCacheKey(tests, e.Filters, deduplicateValues);
			var aggregation = _dataValueAggregationCache.TryGetCachedValue(cacheKey);

			// Missing or unfinished aggregations, including ones still running, are rebuilt and
			// stored under the key, and a new run starts.
			if (aggregation == null || !aggregation.IsComplete())
			{
				var filteredTests = new List<RdiFilteredTest>(tests.Length);

				foreach (var test in tests)
				{
					var expandedFilters = RdiDataPointFilterExpander.Expand(e.Filters, test);
					filteredTests.Add(new RdiFilteredTest(test, expandedFilters));
				}


				aggregation = new RdiDataValueAggregation(filteredTests.ToArray(), primaryFilterDataPoint);
				_dataValueAggregationCache.StoreCachedValue(cacheKey, aggregation);

				var progressReporter = new ProgressReporter(ProgressActivityType.RdiSearch, e.ProgressActivityId, "Aggregating values across " + tests.Length + " test".PluraliseWhere(tests.Length > 1));

				aggregation.PerformAggregation(progressReporter, deduplicateValues);
			}
			else
			{
				// A finished aggregation just reports its results again under the new progress
				// activity.
				aggregation.ReportResults(e.ProgressActivityId);
			}
		}
	}
}
