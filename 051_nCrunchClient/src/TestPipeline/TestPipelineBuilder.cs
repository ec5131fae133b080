/*
 * Takes a list of model tests and turns it into queued test execution tasks, returning the ids of
 * the new tasks. The tests are filtered, widened to whole atomic fixtures and grouped into
 * TestPipelineGroup instances. Groups already queued at equal or higher priority are dropped, and
 * older queued copies of the rest are stripped from the queue. Groups that fit into an existing
 * unprocessed task are merged into it. The rest are sorted into brackets and packed into new
 * tasks. The bracket array is rebuilt on every queuing call and shared between
 * sortTestsIntoBrackets and getTasksToQueue, so those two must run in that order after
 * configureBrackets.
 */
using System;
using nCrunch.Core;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
namespace nCrunch.Client.TestPipeline;

public class TestPipelineBuilder
{
    /// <summary>
    /// Filled by configureBrackets on each queuing call and read by sortTestsIntoBrackets and
    /// getTasksToQueue; it is null until the first call.
    /// </summary>
    private IBracket[] _brackets;
    private readonly IProcessingQueue _queue = ServiceLocator.Get<IProcessingQueue>();
    private IModelDataStore _modelDataStore;
    public TestPipelineBuilder()
    {
        _modelDataStore = ServiceLocator.Get<IModelDataStore>();
    }
    /// <summary>
    /// The caller's list is changed in place by the two removal helpers before it is replaced with
    /// a widened copy. Returns an empty array when nothing survives filtering or when every group
    /// was merged into an existing task.
    /// </summary>
    public Guid[] QueueTestsForExecutionReturningTaskIds(SnapshotComponent? component, IList<ModelTest> testsToExecute, bool useDebugger, GridNodeId? nodeToExecuteOn, bool executeWithHighPriority, ITaskGenerationModifier priorityCalculator, PerfTracker perfTracker)
    {
        var tasks = new List<LocalProcessingTask>();
        // Explicit tests are only dropped for passive runs, so an active (high-priority) request
        // can still run them.
        if (!executeWithHighPriority)
        {
            removeExplicitTests(testsToExecute);
        }

        removeTestsThatCannotRun(testsToExecute);
        if (testsToExecute.Count == 0)
        {
            return Empty<Guid>.Array;
        }

        // Sibling tests pulled in here come after the two filters above, so they are not checked
        // by them.
        testsToExecute = includeSiblingTestsForAtomicFixtures(testsToExecute);
        Logger.LogLine(LogVerbosity.Debug, "Queuing " + testsToExecute.Count + " tests for " + (executeWithHighPriority ? "active" : "passive") + " execution");
        // Groups whose tests are already queued at an equal or higher priority are left out of
        // this list.
        var testPipelineGroups = getTestsToPipeline(testsToExecute, useDebugger, executeWithHighPriority, nodeToExecuteOn, priorityCalculator, perfTracker);
        updateModelPrioritisationStatus(executeWithHighPriority, testPipelineGroups);
        // Runs after the priority check, so a group kept because it outranks an older queued copy
        // replaces that copy instead of running twice.
        RemoveTestsFromQueue(testPipelineGroups, considerGridNode: true, nodeToExecuteOn);
        // Groups that fit into an already queued task for the same component are removed from the
        // tasks here, so only the remainder gets new tasks.
        tryAddTestsToExistingTasks(testPipelineGroups, component, perfTracker);
        if (testPipelineGroups.Count == 0)
        {
            return Empty<Guid>.Array;
        }

        foreach (var group in testPipelineGroups)
        {
            foreach (var test in group.Tests)
            {
                Logger.LogLine(LogVerbosity.Trace, "Queuing test for execution: " + test.TestName?.ToString() + " from component " + test.ModelComponent?.DteName);
            }
        }

        // Brackets are built fresh here, so groups sorted on earlier calls do not carry over.
        configureBrackets();
        sortTestsIntoBrackets(testPipelineGroups);
        // All tasks from this call that have no isolation tag share the process tag taken here.
        tasks.AddRange(getTasksToQueue(component, priorityCalculator.GetNewProcessTag()));
        _queue.QueueTasks(tasks);
        return (from t in tasks
            select t.TaskId).ToArray();
    }

    /// <summary>
    /// The HashSet removes duplicates when several tests from the same atomic fixture each add the
    /// full fixture, or when a sibling is already in the list.
    /// </summary>
    private IList<ModelTest> includeSiblingTestsForAtomicFixtures(IList<ModelTest> testsToExecute)
    {
        HashSet<ModelTest> hashSet = new HashSet<ModelTest>(testsToExecute);
        foreach (var item in testsToExecute)
        {
            if (item.DiscoveryData.FixtureIsAtomic)
            {
                hashSet.AddRange(ServiceLocator.Get<IModelDataStore>().GetAllTestsForFixture(item.TestName.TestFixtureName));
            }
        }

        return hashSet.ToList();
    }

    /// <summary>
    /// Opens a ModelDataUpdate scope around the flag changes. An active run marks each test as
    /// prioritised at the current snapshot version; a passive run clears the flag unconditionally.
    /// </summary>
    private static void updateModelPrioritisationStatus(bool executeWithHighPriority, List<TestPipelineGroup> testPipelineGroups)
    {
        using (new ModelDataUpdate())
        {
            foreach (var item in testPipelineGroups.SelectMany((TestPipelineGroup p) => p.Tests))
            {
                if (executeWithHighPriority)
                {
                    item.IsPrioritised.Set(ServiceLocator.Get<ISnapshot>().Version);
                }
                else
                {
                    item.IsPrioritised.ForceClear();
                }
            }
        }
    }

    /// <summary>
    /// Drops tests whose component has load errors or whose discovery data names no test framework.
    /// The index only advances when nothing was removed, because RemoveAt shifts the next item into
    /// the current slot.
    /// </summary>
    private void removeTestsThatCannotRun(IList<ModelTest> testsToExecute)
    {
        int index = 0;
        while (index < testsToExecute.Count)
        {
            ModelTest modelTest = testsToExecute[index];
            if (modelTest.SnapshotComponent.LoadErrors.Count > 0 || modelTest.DiscoveryData.TestFrameworkName == null)
            {
                testsToExecute.RemoveAt(index);
            }
            else
            {
                index++;
            }
        }
    }

    private static void removeExplicitTests(IList<ModelTest> testsToExecute)
    {
        int index = 0;
        while (index < testsToExecute.Count)
        {
            if (testsToExecute[index].DiscoveryData.IsExplicit)
            {
                testsToExecute.RemoveAt(index);
            }
            else
            {
                index++;
            }
        }
    }

    /// <summary>
    /// Each group goes into the first unprocessed test task for the same component that accepts it
    /// without forcing. Accepted groups are removed from the list, and i is stepped back so the
    /// item shifted into slot i is not skipped.
    /// </summary>
    private void tryAddTestsToExistingTasks(List<TestPipelineGroup> testPipelineGroups, SnapshotComponent? targetComponent, PerfTracker perfTracker)
    {
        using (_queue.PerformBatchUpdateOfTasks())
        {
            for (int i = 0; i < testPipelineGroups.Count; i++)
            {
                TestPipelineGroup testPipelineGroup = testPipelineGroups[i];
                foreach (var task in _queue.Tasks)
                {
                    if (task is LocalTestExecutionTask localProcessingTask && localProcessingTask.State == TaskState.Unprocessed && localProcessingTask.TargetComponent == targetComponent && localProcessingTask.TryAddTests(testPipelineGroup, false))
                    {
                        foreach (ModelTest test in testPipelineGroup.Tests)
                        {
                            Logger.LogLine("Adding test to existing task in pipeline: " + test.TestName?.ToString());
                        }

                        testPipelineGroups.RemoveAt(i);
                        i--;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Flattens the groups into one set of tests and always includes processed tasks in the
    /// removal.
    /// </summary>
    public void RemoveTestsFromQueue(IList<TestPipelineGroup> testsToRemove, bool considerGridNode, GridNodeId? gridNodeId)
    {
        HashSet<ModelTest> tests = (from g in testsToRemove
            from t in g.Tests
            select t).ToHashSet();
        RemoveTestsFromQueue(tests, considerGridNode, gridNodeId, removeFromProcessedTasks: true);
    }

    /// <summary>
    /// Takes the given tests out of every matching queued test task, then drops any test task left
    /// with no groups.
    /// </summary>
    public void RemoveTestsFromQueue(HashSet<ModelTest> testsToRemove, bool considerGridNode, GridNodeId? gridNodeId, bool removeFromProcessedTasks)
    {
        using (_queue.PerformBatchUpdateOfTasks())
        {
            foreach (LocalTestExecutionTask task in _queue.Tasks.OfType<LocalTestExecutionTask>().Where(delegate(LocalTestExecutionTask x)
            {
                if (!x.IsBeingProcessed)
                {
                    // Tasks being processed are never touched, and processed tasks only when
                    // removeFromProcessedTasks is set. With considerGridNode, an unprocessed task
                    // must target gridNodeId; processed tasks pass whatever their node.
                    return !(!removeFromProcessedTasks && x.IsProcessed) && (!considerGridNode || x.IsProcessed || x.GridNodeToExecuteOn == gridNodeId);
                }

                return false;
            }))
            {
                int i = 0;
                while (i < task.TestGroupsToExecute.Count)
                {
                    TestPipelineGroup testPipelineGroup = task.TestGroupsToExecute[i];
                    int j = 0;
                    bool groupDetached = false;
                    while (j < testPipelineGroup.Tests.Count)
                    {
                        if (testsToRemove.Contains(testPipelineGroup.Tests[j]))
                        {
                            testPipelineGroup.Tests.RemoveAt(j);
                            // The first removed test detaches the group from the task once, so the
                            // task no longer holds a group whose contents changed.
                            if (!groupDetached)
                            {
                                task.RemoveTestGroup(testPipelineGroup);
                                groupDetached = true;
                            }
                        }
                        else
                        {
                            j++;
                        }
                    }

                    if (groupDetached)
                    {
                        if (testPipelineGroup.Tests.Count == 0)
                        {
                            // An emptied group stays detached and i is not advanced for it.
                            continue;
                        }

                        // The trimmed group's times, priority, hashes and resources are rebuilt
                        // before it is forced back into the same task.
                        testPipelineGroup.RecalculateAllDerivedData();
                        task.TryAddTests(testPipelineGroup, force: true);
                    }

                    i++;
                }
            }
        }

        // Runs outside the batch scope and removes test tasks whose last group was detached above.
        _queue.RemoveTasks((LocalProcessingTask x) => x is LocalTestExecutionTask && !((LocalTestExecutionTask)x).TestGroupsToExecute.Any());
    }

    /// <summary>
    /// Tests in an atomic fixture or with a slow fixture setup are keyed by fixture name, so the
    /// whole fixture becomes one group. Every other test is keyed by its own name and forms a group
    /// of one.
    /// </summary>
    private ListDictionary<TestName, ModelTest> groupTestsByAtomicity(IEnumerable<ModelTest> testsToExecute)
    {
        ListDictionary<TestName, ModelTest> testsByGroupKey = new ListDictionary<TestName, ModelTest>();
        foreach (var item in testsToExecute)
        {
            if (item.DiscoveryData.FixtureIsAtomic || item.HasSlowFixtureSetup)
            {
                testsByGroupKey.Add(item.TestName.TestFixtureName, item);
            }
            else
            {
                testsByGroupKey.Add(item.TestName, item);
            }
        }

        return testsByGroupKey;
    }

    private List<TestPipelineGroup> getTestsToPipeline(IList<ModelTest> testsToExecute, bool useDebugger, bool executeWithHighPriority, GridNodeId? nodeToExecuteOn, ITaskGenerationModifier priorityCalculator, PerfTracker perfTracker)
    {
        ListDictionary<TestName, ModelTest> testsByGroupKey = groupTestsByAtomicity(testsToExecute);
        // Only unprocessed tasks targeting the same node count. A null node matches only tasks
        // with a null node.
        Dictionary<TestName, int> existingQueuedTestPriorities = getExistingQueuedTestPriorities(nodeToExecuteOn);
        List<TestPipelineGroup> groups = new List<TestPipelineGroup>();
        foreach (var (_, tests) in testsByGroupKey)
        {
            TestPipelineGroup testPipelineGroup = new TestPipelineGroup(tests, useDebugger, executeWithHighPriority, nodeToExecuteOn, priorityCalculator, perfTracker);
            bool keepGroup = true;
            for (int i = 0; i < testPipelineGroup.Tests.Count; i++)
            {
                // One already queued test is enough to drop the whole group. For example, if a
                // test is queued at priority 50, a new group at 40 is dropped and a new group at
                // 60 is kept.
                if (existingQueuedTestPriorities.TryGetValue(testPipelineGroup.Tests[i].TestName, out var value) && value >= testPipelineGroup.Priority)
                {
                    keepGroup = false;
                    break;
                }
            }

            if (keepGroup)
            {
                // The heavier derived data is only computed for groups that survive the priority
                // check.
                testPipelineGroup.CalculateComplexDerivedData();
                groups.Add(testPipelineGroup);
            }
        }

        return groups;
    }

    private Dictionary<TestName, int> getExistingQueuedTestPriorities(GridNodeId? gridNodeId)
    {
        Dictionary<TestName, int> dictionary = new Dictionary<TestName, int>();
        foreach (LocalTestExecutionTask item in _queue.Tasks.OfType<LocalTestExecutionTask>().Where((LocalTestExecutionTask t) => t.GridNodeToExecuteOn == gridNodeId))
        {
            if (item.State != TaskState.Unprocessed)
            {
                continue;
            }

            foreach (var testGroup in item.TestGroupsToExecute)
            {
                foreach (var test in testGroup.Tests)
                {
                    // Keeps the highest priority seen for each test name across all matching
                    // groups.
                    if (!dictionary.TryGetValue(test.TestName, out var value) || value < testGroup.Priority)
                    {
                        dictionary[test.TestName] = testGroup.Priority;
                    }
                }
            }
        }

        return dictionary;
    }

    /// <summary>
    /// The order matters, because sortTestsIntoBrackets gives each group to the first bracket that
    /// accepts it, starting with the debugger bracket.
    /// </summary>
    private void configureBrackets()
    {
        _brackets = new IBracket[4]
        {
            new DebuggerBracket(),
            new TimeSeparatedBracket(TimeSpan.FromSeconds(3.0), TimeSpan.FromMilliseconds(400.0)),
            new TimeSeparatedBracket(TimeSpan.FromSeconds(9.0), TimeSpan.FromSeconds(3.0)),
            new TimeSeparatedBracket(TimeSpan.FromSeconds(30.0), TimeSpan.MaxValue)
        };
    }

    private void sortTestsIntoBrackets(IList<TestPipelineGroup> testGroups)
    {
        foreach (TestPipelineGroup testGroup in testGroups)
        {
            IBracket[] brackets = _brackets;
            foreach (IBracket bracket in brackets)
            {
                // A group that no bracket accepts is not placed anywhere and never reaches
                // getTasksToQueue.
                if (bracket.TryAcceptTests(testGroup, false))
                {
                    break;
                }
            }
        }
    }

    private IEnumerable<LocalProcessingTask> getTasksToQueue(SnapshotComponent? component, Guid? newProcessTag)
    {
        IList<LocalProcessingTask> tasks = new List<LocalProcessingTask>();
        bool testsCanRunWithThemselves = ServiceLocator.Get<ClientSettings>().AllowTestsToRunInParallelWithThemselves.Get<bool>();
        IBracket[] brackets = _brackets;
        foreach (IBracket bracket in brackets)
        {
            // Sorting puts groups with the same TaskGroupingHash next to each other, then bands
            // them by priority divided by 90. For example, priorities 100 and 120 both round to 1
            // and fall through to FixtureHash, while 170 rounds to 2.
            List<TestPipelineGroup> testGroups = (from x in bracket.TestGroups
                orderby x.TaskGroupingHash, Math.Round(x.Priority / 90m, 0), x.FixtureHash
                select x).ToList();
            PipelinedTestSet pipelinedTestSet = new PipelinedTestSet(bracket, testsCanRunWithThemselves);
            for (int i = 0; i < testGroups.Count; i++)
            {
                TestPipelineGroup testGroup = testGroups[i];
                // When the current set is full or incompatible, it is closed into a task and the
                // group is retried on a fresh set. Tasks never span brackets.
                while (!pipelinedTestSet.TryAddTestGroup(testGroup, false))
                {
                    tasks.Add(createTestExecutionTask(pipelinedTestSet, component, newProcessTag));
                    pipelinedTestSet = new PipelinedTestSet(bracket, testsCanRunWithThemselves);
                }
            }

            // Flushes the last partly filled set of each bracket.
            if (pipelinedTestSet.TaskContainsTests)
            {
                tasks.Add(createTestExecutionTask(pipelinedTestSet, component, newProcessTag));
            }
        }

        // Lazy ordering: the sort runs when the caller enumerates the result, with the
        // highest-priority tasks first.
        return from t in tasks
            orderby t.Priority descending
            select t;
    }

    private static LocalTestExecutionTask createTestExecutionTask(PipelinedTestSet testSet, SnapshotComponent? component, Guid? newProcessTag)
    {
        // A set with a non-empty isolation tag gets its own new Guid as process tag, so it does
        // not share the tag given to the other tasks of this call.
        return new LocalTestExecutionTask(component, testSet, (testSet.IsolationTag != string.Empty) ? new Guid?(Guid.NewGuid()) : newProcessTag)
        {
            ThreadCount = testSet.ThreadCount
        };
    }

    /// <summary>
    /// Removes unprocessed test tasks that target one of the components and pass the filter.
    /// Processed and in-flight tasks are kept.
    /// </summary>
    public void ClearPendingTestTasks(IList<SnapshotComponent> componentsToClearFor, Func<LocalTestExecutionTask, bool> filter)
    {
        HashSet<SnapshotComponent> components = componentsToClearFor.ToHashSet();
        _queue.RemoveTasks((LocalProcessingTask t) => t is LocalTestExecutionTask && t.State == TaskState.Unprocessed && components.Contains(t.TargetComponent) && filter((LocalTestExecutionTask)t));
        // The event is published for all given components, even when no task was removed.
        EventRouter.Publish(new PendingTestsClearedEvent(componentsToClearFor.ToArray()));
    }
}
