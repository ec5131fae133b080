/*
 * Collects runtime data values for one data point across a set of filtered tests and publishes
 * them as a single merged, sorted and capped result. PerformAggregation must run first. It records
 * the progress activity, subscribes to its cancellation, starts a fraction-style progress task,
 * marks every test as waiting and sends one asynchronous request per test. Each response is
 * handled on the core action queue. There it is ignored if its sub-request is no longer pending;
 * otherwise it is stored as values or as an error, and the test leaves the waiting set. Once no
 * test is waiting, the requests are torn down and ReportResults publishes an
 * RdiDataPointSearchProvidedEvent; cancelling the activity instead cancels every outstanding
 * sub-request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.Model;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataValueAggregation
    {
        /// <summary>
        /// Cap passed to each per-test request and applied again to the merged result; reaching it
        /// marks the result as limited.
        /// </summary>
        private const int MaxRdiDataValuesVisible = 10000;

        private RdiFilteredTest[] _tests;
        private Guid _progressActivityId;
        private ProgressReporter _progressReporter;
        private ProgressTask _dataValueRequestTask;
        /// <summary>
        /// Tests that have not yet had a response of any kind, error or not. Its emptiness is the
        /// completion test used by IsComplete and registerResult.
        /// </summary>
        private HashSet<ModelTest> _testsWithoutValues = new HashSet<ModelTest>();
        /// <summary>
        /// A null value marks a test whose request failed; such entries are skipped when merging
        /// and when counting totals.
        /// </summary>
        private Dictionary<ModelTest, RdiDataValueSet> _dataValuesByTest = new Dictionary<ModelTest, RdiDataValueSet>();
        private Dictionary<ModelTest, string> _errorsByTest = new Dictionary<ModelTest, string>();
        /// <summary>
        /// Ids of requests sent but not yet answered or cancelled. A response whose id is missing
        /// here is dropped, so late replies after cancellation change nothing.
        /// </summary>
        private HashSet<Guid> _subRequestsInProgress = new HashSet<Guid>();
        private RdiDataPointDurableId _contextualDataPoint;
        private bool _deduplicateValues;

        public RdiDataValueAggregation(RdiFilteredTest[] tests, RdiDataPointDurableId contextualDataPoint)
        {
            _tests = tests;
            _contextualDataPoint = contextualDataPoint;
        }

        public void PerformAggregation(ProgressReporter progressReporter)
            => PerformAggregation(progressReporter, ServiceLocator.Get<ClientSettings>().RdiDeduplicateSearchValues.Get());

        public void PerformAggregation(ProgressReporter progressReporter, bool deduplicateValues)
        {
            _progressActivityId = progressReporter.ProgressActivityId;
            _deduplicateValues = deduplicateValues;

            // Keyed to this progress activity, so cancelling it runs the teardown;
            // terminateAggregatedRequests removes the subscription again.
            EventRouter.SubscribeTo<RequestCancelledEvent>(aggregationRequestCancelled, EventSubscriptionThread.None, _progressActivityId);

            _progressReporter = progressReporter;

            _dataValueRequestTask = progressReporter.BeginTask("Loading data", ProgressTaskReportingStyle.Fraction);
            // Progress runs from 0 to the number of tests and rises by one for each test that
            // answers.
            _dataValueRequestTask.SetAllProgress(0, _tests.Length);

            // Rebuilt here so the waiting set always starts as every test in the array.
            _testsWithoutValues = new HashSet<ModelTest>(_tests.Select(t => t.Test));

            // The two filters split the array, so each test gets one request, with tests run on
            // other grid nodes requested before local ones.
            _tests.Where(t => t.Test.ExecutionOutput.ExecutedOnNode != GridNodeId.Local).Do(t => requestDataValues(t));
            _tests.Where(t => t.Test.ExecutionOutput.ExecutedOnNode == GridNodeId.Local).Do(t => requestDataValues(t));
        }

        /// <summary>
        /// Also true straight away for an empty test array; in that case no request is sent and
        /// registerResult never runs.
        /// </summary>
        public bool IsComplete()
            => !_testsWithoutValues.Any();

        private void aggregationRequestCancelled(RequestCancelledEvent e)
            => terminateAggregatedRequests();

        /// <summary>
        /// Shared by cancellation and normal completion. Nulling the progress reporter makes any
        /// later registerResult call return early.
        /// </summary>
        private void terminateAggregatedRequests()
        {
            // Iterates over a snapshot because the loop removes entries from the set it walks.
            foreach (var subRequestId in _subRequestsInProgress.ToArray())
            {
                _subRequestsInProgress.Remove(subRequestId);
                EventRouter.Publish(new RequestCancelledEvent(subRequestId));
            }

            EventRouter.UnsubscribeFrom<RequestCancelledEvent>(aggregationRequestCancelled, _progressActivityId);

            _dataValueRequestTask = null;
            _progressReporter?.Complete();
            _progressReporter = null;

            // Only reachable with tests outstanding, which happens on cancellation; on completion
            // the set is already empty.
            if (_testsWithoutValues.Count > 0)
            {
                Logger.LogLine(LogVerbosity.Debug, $"Data value aggregation request cancelled.  No data was received for the following tests:\r\n{_testsWithoutValues.Select(t => t.FriendlyDisplayName).JoinAsStrings("\r\n")}");
            }
        }

        private void requestDataValues(RdiFilteredTest filteredTest)
        {
            var subRequestId = Guid.NewGuid();
            // Registered before sending so the response callback can tell whether its request is
            // still wanted.
            _subRequestsInProgress.Add(subRequestId);

            var test = filteredTest.Test;

            Logger.LogLine(LogVerbosity.Debug, $"Requesting data values from {test.ExecutionOutput.ExecutedOnNode} for test: {test.FriendlyDisplayName}");

            test.ExecutionOutput.GetRdiDataProvider().RequestDataPointValues(
                new RdiReadDataValuesRequest(
                    subRequestId,
                    test.TestName,
                    filteredTest.Filters,
                    test.ExecutionOutput.RdiStorageId,
                    test.ExecutionOutput.GetRdiStructuresByComponentMappingId(),
                    _deduplicateValues,
                    MaxRdiDataValuesVisible),
                test.ExecutionOutput.ExecutedOnNode,
                response =>
                {
                    // All state changes from responses happen inside this queued action rather
                    // than on the callback's own thread.
                    QueuedActionHandler.QueueCoreAction(() =>
                    {
                        if (!_subRequestsInProgress.Contains(subRequestId))
                        {
                            return;
                        }

                        _subRequestsInProgress.Remove(subRequestId);

                        // Either a query-level error or a result carrying its own message counts
                        // as failure; the query-level message is preferred when both exist.
                        if (response.ResultType == QueryResultType.Error ||
                            response.Result.ErrorMessage != null)
                        {
                            var errorMessage = response.ErrorMessage ?? response.Result.ErrorMessage;

                            Logger.LogLine(LogVerbosity.Debug, $"Failed to retrieve data values from {test.ExecutionOutput.ExecutedOnNode} for test: {test.FriendlyDisplayName}\r\nError: {errorMessage}");
                            _dataValuesByTest[test] = null;
                            _errorsByTest[test] = errorMessage;
                        }
                        else if (response.ResultType == QueryResultType.Result)
                        {
                            Logger.LogLine(LogVerbosity.Debug, $"Data value count of {response.Result.DataValues.Count.ToString()} received from {test.ExecutionOutput.ExecutedOnNode} for test: {test.FriendlyDisplayName}");
                            _dataValuesByTest[test] = response.Result.DataValues;
                        }

                        _testsWithoutValues.Remove(test);
                        // For example, with 5 tests and 2 still waiting, progress becomes 3 of 5.
                        _dataValueRequestTask.SetCurrentProgress(_tests.Length - _testsWithoutValues.Count);

                        registerResult();
                    }, false, false);
                });
        }

        private void registerResult()
        {
            // A null reporter means teardown has already run, so results are reported at most
            // once.
            if (_progressReporter == null)
            {
                return;
            }

            if (_testsWithoutValues.Count == 0)
            {
                _dataValueRequestTask.Complete();
                terminateAggregatedRequests();
                // Runs after teardown, so no sub-request is left pending when the event goes out.
                ReportResults(_progressActivityId);
            }
        }

        /// <summary>
        /// Merges values from every successful test into one sorted set. In deduplicating mode the
        /// raw DeduplicatedValues go into a hash set, so equal values from different tests appear
        /// once, in natural order. Otherwise every RdiDataValueDetails is kept, sorted by its
        /// Value. Dictionary enumeration order decides which tests' values survive the cap.
        /// </summary>
        private RdiDataValueSet getPresentableDataValues(out bool isLimited)
        {
            isLimited = false;

            if (_deduplicateValues)
            {
                var dataValues = new HashSet<object>();

                foreach (var testDataValue in _dataValuesByTest)
                {
                    var testDataValues = testDataValue.Value;
                    if (testDataValues == null)
                    {
                        continue;
                    }

                    for (var index = 0; index < testDataValues.DeduplicatedValues.Length; index++)
                    {
                        var rawValue = testDataValues.DeduplicatedValues[index];
                        if (rawValue != null)
                        {
                            dataValues.Add(rawValue);
                        }

                        // As soon as the count reaches the cap, scanning stops and isLimited is
                        // set, whether or not values remain. Later values in this test and in all
                        // later tests are dropped.
                        if (dataValues.Count < MaxRdiDataValuesVisible)
                        {
                            continue;
                        }

                        isLimited = true;
                        var aggregatedDataValues = new RdiDataValueSet(dataValues.OrderBy(v => v).ToArray());
                        return aggregatedDataValues;
                    }
                }

                var finalisedDataValues = new RdiDataValueSet(dataValues.OrderBy(v => v).ToArray());
                return finalisedDataValues;
            }
            else
            {
                // Preallocated to the cap, which is the most this list can ever hold.
                var dataValues = new List<RdiDataValueDetails>(MaxRdiDataValuesVisible);

                foreach (var testDataValue in _dataValuesByTest)
                {
                    var testDataValues = testDataValue.Value;
                    if (testDataValues == null)
                    {
                        continue;
                    }

                    for (var index = 0; index < testDataValues.Values.Length; index++)
                    {
                        var rawValue = testDataValues.Values[index];
                        if (rawValue != null)
                        {
                            dataValues.Add(rawValue);
                        }

                        if (dataValues.Count < MaxRdiDataValuesVisible)
                        {
                            continue;
                        }

                        isLimited = true;
                        var aggregatedDataValues = new RdiDataValueSet(dataValues.OrderBy(v => v.Value).ToArray());
                        return aggregatedDataValues;
                    }
                }

                var finalisedDataValues = new RdiDataValueSet(dataValues.OrderBy(v => v.Value).ToArray());
                return finalisedDataValues;
            }
        }

        /// <summary>
        /// Builds one error text, with the limit notice first and then one entry per distinct error
        /// message, and publishes it with the values.
        /// </summary>
        public void ReportResults(Guid progressActivityId)
        {
            var dataValues = getPresentableDataValues(out var isLimited);

            var errorText = new StringBuilder();

            if (isLimited)
            {
                // Sums Count over every stored set, skipping failed tests, to show how many values
                // exist beyond the ones shown.
                errorText.AppendLine($"There are {_dataValuesByTest.Where(v => v.Value != null).Sum(v => v.Value.Count).ToString()} values for this data point.  Visible result has been limited to the first {MaxRdiDataValuesVisible.ToString()} items.  Use the search option to access the rest\r\n");
            }

            // Failed tests are grouped by identical message. One test is named; several are only
            // counted, so three tests failing with the same message give one "3 tests" entry.
            foreach (var errorByTest in _errorsByTest.GroupBy(t => t.Value))
            {
                if (errorByTest.Count() == 1)
                {
                    errorText.AppendLine($"Unable to load values for test: {errorByTest.Single().Key.FriendlyDisplayName}\r\nError: {errorByTest.Key}");
                }
                else
                {
                    errorText.AppendLine($"Unable to load values for {errorByTest.Count().ToString()} tests\r\nError: {errorByTest.Key}");
                }
            }

            EventRouter.Publish(new RdiDataPointSearchProvidedEvent(
                _contextualDataPoint,
                dataValues,
                errorText.Length > 0 ? errorText.ToString() : null,
                isLimited,
                progressActivityId));
        }
    }
}
