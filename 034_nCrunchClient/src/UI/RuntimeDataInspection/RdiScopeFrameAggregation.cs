#if NCRUNCH1491_OR_GREATER
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;
using nCrunch.Core.Execution;
using nCrunch.Core.Grid;
using nCrunch.TestRuntime;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiScopeFrameAggregation
    {
        private readonly LightweightCache<uint, CachedAggregatedRdiScopeFrame> cache = new LightweightCache<uint, CachedAggregatedRdiScopeFrame>(20);
        private readonly HashSet<Guid> activeRequests = new HashSet<Guid>();

        private readonly RdiAggregatedTest[] tests;
        private readonly RdiDataPointFilter[] filters;
        private readonly SelectedDocumentLine selectedLine;
        private readonly RdiDataFramePresenter framePresenter;
        private readonly object handleSynchroniser = new object();

        private Dictionary<RdiAggregatedTest, uint> scopeFrameCountResults;
        private Dictionary<RdiAggregatedTest, string> scopeFrameCountErrors;
        private int aggregatedFrameCountQueryResultsRemaining;
        private Guid overridingProgressActivityId;
        private ProgressReporter progressReporter;
        private uint requestedAggregationScopeFrameIndex;
        private bool foundExactMatch;
        private ProgressTask task;
        public RdiScopeFrameAggregation(RdiAggregatedTest[] tests, RdiDataPointFilter[] filters, SelectedDocumentLine selectedLine, RdiDataFramePresenter framePresenter)
        {
            this.tests = tests;
            this.filters = filters;
            this.selectedLine = selectedLine;
            this.framePresenter = framePresenter;

            scopeFrameCountErrors = new Dictionary<RdiAggregatedTest, string>(8);
            aggregatedFrameCountQueryResultsRemaining = tests.Length;
        }

        private void AbortCurrentRequestsIfInvalidated(RequestCancelledEvent e)
        {
            AbortCurrentRequestsIfInvalidated();
        }

        private void AbortCurrentRequestsIfInvalidated()
        {
            lock (handleSynchroniser)
            {
                var cancelledRequests = activeRequests.ToArray();
                for (var cancelledRequestIndex = 0; cancelledRequestIndex < cancelledRequests.Length; cancelledRequestIndex++)
                {
                    var requestId = cancelledRequests[cancelledRequestIndex];
                    activeRequests.Remove(requestId);
                    EventRouter.Publish(new RequestCancelledEvent(requestId));
                }

                EventRouter.UnsubscribeFrom<RequestCancelledEvent>(AbortCurrentRequestsIfInvalidated, overridingProgressActivityId);

                progressReporter?.Complete();
            }
        }

        public void PerformAggregation(ProgressReporter progressReporter, uint aggregationScopeFrameIndex)
        {
            this.progressReporter = progressReporter;
            overridingProgressActivityId = this.progressReporter.ProgressActivityId;

            requestedAggregationScopeFrameIndex = aggregationScopeFrameIndex;

            EventRouter.SubscribeTo<RequestCancelledEvent>(AbortCurrentRequestsIfInvalidated, EventSubscriptionThread.AnyThread, overridingProgressActivityId);
            
            if (scopeFrameCountResults == null)
                firstRequestTotalScopeFramesOnAggregatedTests();
            else
                secondRequestScopeFrameMatchingTarget();
        }

        private void firstRequestTotalScopeFramesOnAggregatedTests()
        {
            scopeFrameCountResults = new Dictionary<RdiAggregatedTest, uint>(tests.Length);

            task = progressReporter.BeginTask(PluginResources.RetrievingFrameCount + tests.Length + PluginResources.RuntimeData, ProgressTaskReportingStyle.Percentage);

            task.SetAllProgress(0, tests.Length, 1);

            tests.Where(t => !t.Test.Record.IgnoreLatestOutput && !t.Test.Record.IgnoredByTestRunner).Do(firstRequestScopeFrameCountForAggregatedTest);
            
            tests.Where(t => t.Test.Record.IgnoreLatestOutput || t.Test.Record.IgnoredByTestRunner).Do(firstProvideTestIgnoredError);
        }

        private void firstRequestScopeFrameCountForAggregatedTest(RdiAggregatedTest aggregatedTest)
        {
            var test = aggregatedTest.Test;
            
            var requestId = Guid.NewGuid();
            lock (handleSynchroniser)
                activeRequests.Add(requestId);

            Logger.LogLine(LogVerbosity.Info, "RDI: Requesting top level frame count on aggregated test " + test.ExecutionOutput.ExecutedOnNode?.ToString() + " " + test.FriendlyDisplayName?.ToString());

            test.ExecutionOutput.GetRdiDataProvider().RequestScopeFrameCount(
                new RdiReadScopeFrameCountRequest(
                    requestId,
                    test.TestName,
                    aggregatedTest.Scopes,
                    test.ExecutionOutput.RdiStorageId,
                    test.ExecutionOutput.GetRdiStructuresByComponentMappingId()
                ),
                test.ExecutionOutput.ExecutedOnNode,
                result => firstHandleScopeFrameCount(aggregatedTest, requestId, result)
                );
        }

        private LocalScopeFrameIndex convertAggregatedIndexToLocalIndex(uint aggregatedIndex)
        {
            var indexRemaining = aggregatedIndex;

            foreach (var aggregatedTest in tests)
            {
                uint localResult;
                if (scopeFrameCountResults.TryGetValue(aggregatedTest, out localResult))
                {
                    if (indexRemaining < localResult)
                        return new LocalScopeFrameIndex(aggregatedTest.Test, indexRemaining);
                    indexRemaining -= localResult;
                }
            }

            throw new Exception(PluginResources.InvalidAggregatedScopeIndex + aggregatedIndex + PluginResources.DotEnd);
        }

        private void secondRequestScopeFrameMatchingTarget()
        {
            foundExactMatch = false;

            CachedAggregatedRdiScopeFrame cachedResult = cache.TryGetCachedValue(requestedAggregationScopeFrameIndex);
            if (cachedResult != null)
            {
                framePresenter.ProvideScopeFrame(cachedResult.Frame, tests.Select(t => t.Test.TestName).ToArray(), selectedLine, cachedResult.Test, filters);
                AbortCurrentRequestsIfInvalidated();
                return;
            }
            
            var totalScopeFrameCount = scopeFrameCountResults.Sum(i => (long)i.Value);
            if (totalScopeFrameCount == 0)
            {
                framePresenter.ProvideErrorFrame(PluginResources.NoScopedRuntimeData, null, selectedLine);
                return;
            }

            var localIndex = convertAggregatedIndexToLocalIndex(requestedAggregationScopeFrameIndex);
            var localTest = localIndex.Test;
            var localScopeFrameIndex = localIndex.LocalIndex;

            var targetNode = localTest.ExecutionOutput.ExecutedOnNode;

            var targetLocalEntryScopes = tests.First(t => t.Test == localTest).Scopes;

            localTest.ExecutionOutput.GetRdiDataProvider().RequestScopeFrame(
                new RdiReadScopeFrameRequest(
                    progressReporter.ProgressActivityId,
                    localTest.TestName,
                    targetLocalEntryScopes,
                    tests.First(t => t.Test == localTest).Filters,
                    localTest.ExecutionOutput.RdiStorageId,
                    localTest.ExecutionOutput.GetRdiStructuresByComponentMappingId(),
                    localScopeFrameIndex
                ),
                targetNode,
                result => secondHandleScopeFrame(result.Data, localTest),
                progressReporter
            );
        }

        private void secondHandleScopeFrame(ResolvedScopeFrame result, ModelTest localTest)
        {
            var aggregationWarningMessageBuilder = new StringBuilder(result.Frame.WarningMessage);
            var invalidatedTests = new List<ModelTest>();

            foreach (var test in tests)
            {
                if (scopeFrameCountResults[test] == 0)
                    invalidatedTests.Add(test.Test);

                var errorResult = scopeFrameCountErrors.TryGet(test);
                if (errorResult != null)
                    aggregationWarningMessageBuilder.AppendLine(PluginResources.FrameCountRequestError + test.Test.FriendlyDisplayName?.ToString() + PluginResources.FrameCountRequestFollowingError + errorResult);
            }

            if (invalidatedTests.Count > 1)
                aggregationWarningMessageBuilder.AppendLine(invalidatedTests.Count + PluginResources.AggregatedTestCountMissingResult);
            else if (invalidatedTests.Count == 1)
                aggregationWarningMessageBuilder.AppendLine(PluginResources.FrameCountRequestError + invalidatedTests.Single().FriendlyDisplayName?.ToString() + PluginResources.FrameCountRequestNotWorking);

            if (aggregationWarningMessageBuilder.Length > 0)
                result.Frame.WarningMessage = aggregationWarningMessageBuilder.ToString();

            cache.StoreCachedValue(requestedAggregationScopeFrameIndex, new CachedAggregatedRdiScopeFrame(result, localTest));
            framePresenter.ProvideScopeFrame(result, tests.Select(t => t.Test.TestName).ToArray(), selectedLine, localTest, filters);
        }

        private void firstHandleScopeFrameCount(RdiAggregatedTest aggregatedTest, Guid requestId, RdiQueryResult<RdiResolvedScopeFrameCount> result)
        {
            lock (handleSynchroniser)
                activeRequests.Remove(requestId);
            firstHandleScopeFrameCount(aggregatedTest, result.Data);
        }

        private void firstProvideTestIgnoredError(RdiAggregatedTest aggregatedTest)
        {
            firstGenerateError(aggregatedTest, PluginResources.TestNoOutput);
        }

        private void firstHandleScopeFrameCount(RdiAggregatedTest aggregatedTest, uint count)
        {
            lock (handleSynchroniser)
                scopeFrameCountResults[aggregatedTest] = count;

            firstHandleAggregatedRequestResult();
        }

        private void firstGenerateError(RdiAggregatedTest aggregatedTest, string errorMessage)
        {
            lock (handleSynchroniser)
            {
                scopeFrameCountResults[aggregatedTest] = 0;
                scopeFrameCountErrors[aggregatedTest] = errorMessage;
            }

            firstHandleAggregatedRequestResult();
        }

        private void firstHandleAggregatedRequestResult()
        {
            lock (handleSynchroniser)
            {
                aggregatedFrameCountQueryResultsRemaining--;

                if (progressReporter == null)
                    return;

                if (aggregatedFrameCountQueryResultsRemaining <= 0)
                {
                    if (!foundExactMatch)
                    {
                        task.Complete();

                        secondRequestScopeFrameMatchingTarget();
                    }

                    progressReporter.Complete();
                    progressReporter = null;
                }
            }
        }

        private sealed class LocalScopeFrameIndex
        {
            public readonly ModelTest Test;
            public readonly uint LocalIndex;

            public LocalScopeFrameIndex(ModelTest test, uint localIndex)
            {
                Test = test;
                LocalIndex = localIndex;
            }
        }
    }
}
#endif
