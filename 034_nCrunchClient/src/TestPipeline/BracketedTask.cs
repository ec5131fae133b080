using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Client.TestPipeline
{
    /// <summary>
    /// Groups pending tests into one execution task, accepting a test only when it matches the
    /// task's framework, resources, debugger use, isolation tag and similar run time.
    /// </summary>
    internal class BracketedTask
    {
        public const int ValueTolerance = 90;
        private readonly IBracket _bracket;
        private readonly TimeSpan _slowFixtureSetupBenchmark = new TimeSpan(0, 0, 0, 0, 500);
        private readonly IList<PendingTest> _testsInTask = new List<PendingTest>();
        private TestId _lastFixtureId;
        private bool _lastFixtureIsSlowSetup;
        private bool _usesDebugger;
        private ResourceUsageStamp _resourcesUsed;
        private string _isolationTag;
        private TimeSpan _totalTaskExecutionTime = TimeSpan.Zero;
        private bool _allowTestsToRunInParallelWithThemselves;

        public BracketedTask(IBracket bracket, bool allowTestsToRunInParallelWithThemselves)
        {
            _allowTestsToRunInParallelWithThemselves = allowTestsToRunInParallelWithThemselves;
            _bracket = bracket;
        }

        public bool TryAcceptNewTest(TestInPipeline test)
        {
            var newFixtureId = test.Test.TestId.TestFixtureId;
            var newFixtureExecutionTime = test.LastFixtureExecutionTime;

            // The fixture time is only added when the fixture changes, as consecutive tests in one
            // fixture share its setup.
            var newPotentialExecutionTime = _totalTaskExecutionTime + test.AtomicallyAlignedExecutionTime;

            if (_lastFixtureId != newFixtureId)
                newPotentialExecutionTime += newFixtureExecutionTime;

            // The first test is always accepted and sets the task's framework, debugger use,
            // isolation tag and value.
            if (TaskContainsTests)
            {
                // Tests can be added to execution tasks, but only if they're similar enough
                // to the tasks already in progress. These metrics are included (in order of
                // importance)

                // 1) A framework is the same
                if (test.Test.DiscoveryData.TestFrameworkName != TestFrameworkName)
                    return false;

                // 3) Resource usage is the same. Tests can run in parallel, but not if they use
                //    the same resources
                if (_resourcesUsed != null && test.ResourcesUsed != _resourcesUsed)
                    return false;

                // 4) Debugger usage is the same 
                if (test.UsesDebugger != _usesDebugger)
                    return false;

                if (test.Test.DiscoveryData.IsolationTag != _isolationTag)
                    return false;

                // Debugger runs get their own tasks because this function is not always evaluated when debugging 
                if (!_usesDebugger)
                {
                    // Note --- the majority of these checks are not performed if the test fixture is the same
                    // in the new task. If the fixture is the same, it is a sign that the new task should be
                    // run in parallel for maximum efficiency (since all test are implicitly sharing resources).
                    bool testFixtureIsTheSame = _lastFixtureId == newFixtureId &&
                                                 (_lastFixtureIsSlowSetup || test.Test.DiscoveryData.FixtureIsAtomic);

                    if (!testFixtureIsTheSame)
                    {
                        // 5) The time it takes to run tests is similar
                        if (Math.Max(Value, test.Value) - Math.Min(Value, test.Value) > ValueTolerance)
                            return false;

                        // 6) The time it takes to run tests doesn't go over time slice limits
                        if (newPotentialExecutionTime >= _bracket.MaxTotalExecutionTime)
                            return false;
                    }
                }


            }

            TestFrameworkName = test.Test.DiscoveryData.TestFrameworkName;
            _totalTaskExecutionTime = newPotentialExecutionTime;
            // Setup of 500 ms or more counts as slow, letting later tests of that fixture join
            // regardless of time limits.
            _lastFixtureIsSlowSetup = newFixtureExecutionTime >= _slowFixtureSetupBenchmark;

            _lastFixtureId = newFixtureId;
            _usesDebugger = test.UsesDebugger;
            _isolationTag = test.Test.DiscoveryData.IsolationTag;
            // Running average in integer arithmetic, so it truncates: value 100 over 2 tests plus
            // a test of 51 gives 251/3 = 83.
            Value = ((Value*_testsInTask.Count) + test.Value)/(_testsInTask.Count + 1);

            // Impacted tests weigh ten times more than others in the task's importance.
            if (test.Test.IsImpacted)
                WeightableImportance += 10;
            else
                WeightableImportance += 1;

            if (_resourcesUsed == null)
            {
                // Take the first non-null value. Tests in the same task have the same resource usage
                _resourcesUsed = test.ResourcesUsed;
            }

            _testsInTask.Add(new PendingTest
            {
                TestId = test.Test.TestId,
                FrameworkMetadata = test.Test.DiscoveryData.FrameworkMetadata,
                MethodName = test.Test.DiscoveryData.MethodName,
                FixtureTypeName = test.Test.DiscoveryData.FixtureTypeName,
                IsPrioritised = test.IsPrioritised
            });

            return true;
        }

        public IList<PendingTest> TestsInTask
        {
            get { return _testsInTask; }
        }

        public string TestFrameworkName { get; set; }

        public int Value { get; private set; }

        public int WeightableImportance { get; private set; }

        public TimeSpan TotalTaskExecutionTime
        {
            get { return _totalTaskExecutionTime; }
        }

        public bool TaskContainsTests
        {
            get { return _testsInTask.Count > 0; }
        }

        public ResourceUsageStamp GetResourcesUsed()
        {
            if (_allowTestsToRunInParallelWithThemselves)
                return _resourcesUsed;

            // Adds an exclusive resource per test, prefixed with "!", so another task holding the
            // same test cannot run in parallel with this one. Assumes a non-null stamp was taken.
            return new ResourceUsageStamp(
                _resourcesUsed.ExclusivelyUsedResources.Concat(_testsInTask.Select(t => "!" + t.TestId)).ToArray(), 
                _resourcesUsed.InclusivelyUsedResources);
        }

        public bool UsesDebugger
        {
            get { return _usesDebugger; }
        }

        public string IsolationTag
        {
            get { return _isolationTag; }
        }
    }
}
