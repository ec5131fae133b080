/*
 * Holds a batch of tests that is queued, moved between tasks and removed as one unit, together
 * with the data used to schedule it. The constructor computes cheap data: impact, expected run
 * time, fixture timing, and priority through the supplied calculator. CalculateComplexDerivedData
 * adds the isolation tag, hashes, capabilities and resource usage; TestPipelineBuilder calls it
 * only for groups it keeps. RecalculateAllDerivedData redoes both stages after the test list
 * changes. Clone copies the list but only reruns the first stage.
 */
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using System;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Containers;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Settings;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Client.TestPipeline;

public class TestPipelineGroup
{
    private ITaskGenerationModifier _priorityCalculator;

    public static readonly TimeSpan DefaultExecutionTime = TimeSpan.FromSeconds(1.0);

    public PerfTracker PerfTracker { get; private set; }

    public ulong TaskGroupingHash { get; private set; }

    public ulong FixtureHash { get; private set; }

    public GridNodeId? NodeToExecuteOn { get; private set; }

    public int RiskContribution { get; private set; }

    public bool IsImpacted { get; private set; }

    public TimeSpan ExpectedFixtureExecutionTime { get; private set; }

    public TimeSpan ExpectedExecutionTime { get; private set; }

    public string IsolationTag { get; private set; }

    public uint ThreadCount { get; private set; }

    public bool ExecuteWithHighPriority { get; private set; }

    public bool UsesDebugger { get; private set; }

    /// <summary>
    /// Settable from outside; calculateSimpleDerivedData hands this instance to the priority
    /// calculator, which can overwrite it.
    /// </summary>
    public int Priority { get; set; }

    public IList<ModelTest> Tests { get; private set; }

    public string TestFrameworkName { get; private set; }

    public ResourceUsageStamp ResourcesUsed { get; set; }
    public CapabilitySet RequiredCapabilities { get; private set; }

    public TestName TestFixtureName { get; private set; }

    public TestPipelineGroup(IList<ModelTest> tests, bool usesDebugger, bool executeWithHighPriority, GridNodeId? nodeToExecuteOn, ITaskGenerationModifier priorityCalculator, PerfTracker perfTracker)
    {
        Tests = tests;
        UsesDebugger = usesDebugger;
        ExecuteWithHighPriority = executeWithHighPriority;
        NodeToExecuteOn = nodeToExecuteOn;
        PerfTracker = perfTracker;
        _priorityCalculator = priorityCalculator;
        calculateSimpleDerivedData();
    }

    /// <summary>
    /// The clone gets a new list holding the same ModelTest objects, and only the simple derived
    /// data is computed for it.
    /// </summary>
    public TestPipelineGroup Clone()
    {
        return new TestPipelineGroup(Tests.ToList(), UsesDebugger, ExecuteWithHighPriority, NodeToExecuteOn, _priorityCalculator, PerfTracker);
    }

    public void RecalculateAllDerivedData()
    {
        calculateSimpleDerivedData();
        CalculateComplexDerivedData();
    }

    private void calculateSimpleDerivedData()
    {
        IsImpacted = Tests.Any((ModelTest t) => t.IsImpactedByForecast);
        ExpectedExecutionTime = new TimeSpan(Tests.Sum((ModelTest t) => getExpectedTestExecutionTime(t).Ticks));
        // This can override the summed time in either direction. Two tests of 5s each give 10s,
        // but if one has never passed, has no time hint and has never run, the group is still set
        // to exactly 1s.
        if (Tests.Any((ModelTest t) => !t.HasPassedBefore && !t.ExecutionTimeHint.HasValue && (!t.HasRun || ExpectedExecutionTime < TimeSpan.FromSeconds(1.0))))
        {
            ExpectedExecutionTime = TimeSpan.FromSeconds(1.0);
        }

        // First() throws on an empty list, so a group must always hold at least one test.
        TestFixtureName = Tests.First().TestName.TestFixtureName;
        var test = ServiceLocator.Get<IModelDataStore>().GetTest(TestFixtureName);
        ExpectedFixtureExecutionTime = ((test == null || test.ExecutionOutput == null) ? TimeSpan.Zero : test.ExecutionOutput.ExpectedNextExecutionTime);
        // Called last, so every field set above is already current for the calculator.
        _priorityCalculator.CalculatePipelineGroupPriority(this);
    }

    public void CalculateComplexDerivedData()
    {
        ModelTest modelTest = Tests.First();
        // Non-empty tags are joined in test order without removing duplicates. For example, tags
        // "A", empty and "B" give "A,B".
        IsolationTag = (from t in Tests
            select t.DiscoveryData.IsolationTag into t
            where !t.IsEmptyOrNull()
            select t).JoinAsStrings(",");
        // FixtureHash comes from the first test's fixture name with parameters only, as do the
        // framework name and thread count below.
        FNV64 fixtureHasher = new FNV64(2166136261ul);
        fixtureHasher.AddToHash(modelTest.TestName.FixtureNameWithParameters);
        FixtureHash = fixtureHasher.Value;
        TestFrameworkName = modelTest.DiscoveryData.TestFrameworkName;
        // Counts the tests impacted by actual changes.
        RiskContribution = Tests.Count((ModelTest t) => t.IsImpactedByActual);
        ThreadCount = modelTest.DiscoveryData.ThreadCount;
        HashSet<string> capabilities = new HashSet<string>();
        foreach (var test in Tests)
        {
            capabilities.AddRange(test.DiscoveryData.RequiredCapabilities.Values);
        }
        RequiredCapabilities = new CapabilitySet(capabilities.ToArray());

        // When parallel execution is enabled, the group uses the union of all its tests' exclusive
        // and inclusive resources.
        if (ServiceLocator.Get<ClientSettings>().AllowParallelTestExecution.Get<bool>())
        {
            HashSet<string> exclusiveResources = new HashSet<string>();
            HashSet<string> inclusiveResources = new HashSet<string>();
            foreach (ModelTest test in Tests)
            {
                exclusiveResources.AddRange(test.DiscoveryData.ExclusivelyUsesResources);
                inclusiveResources.AddRange(test.DiscoveryData.InclusivelyUsesResources);
            }

            ResourcesUsed = new ResourceUsageStamp(exclusiveResources.ToArray(), inclusiveResources.ToArray());
        }
        else
        {
            // With parallel execution disabled, every group carries the same single exclusive
            // resource name.
            ResourcesUsed = new ResourceUsageStamp(new string[1] { "Parallel Testing Disabled" }, new string[0]);
        }

        // Groups with equal values for all of these fields get equal hashes, which getTasksToQueue
        // uses to place them next to each other.
        TaskGroupingHash = FNV64.CreateHash(UsesDebugger, modelTest.DiscoveryData.TestFrameworkName, ResourcesUsed, RequiredCapabilities.GetFNVHashCode(), IsolationTag, modelTest.TestName.DuplicatedDimension, ThreadCount);
    }

    /// <summary>
    /// Prefers the expected time from the last execution output, then the test's hint, then the 1s
    /// default.
    /// </summary>
    private TimeSpan getExpectedTestExecutionTime(ModelTest test)
    {
        if (test == null)
        {
            return DefaultExecutionTime;
        }

        if (test.ExecutionOutput == null)
        {
            return test.ExecutionTimeHint ?? DefaultExecutionTime;
        }

        return test.ExecutionOutput.ExpectedNextExecutionTime;
    }

    /// <summary>
    /// Shows the test count for multi-test groups and the single test's name otherwise.
    /// </summary>
    public override string ToString()
    {
        if (Tests.Count > 1)
        {
            return "[" + Tests.Count + " tests]";
        }

        return Tests[0].TestName.ToString();
    }
}
