/*
 * Holds the client-side state of one discovered test for display: its name, discovery data, last
 * execution output, component and location mappings, pin and ignore flags, grid node and
 * per-component coverage. Each property setter stores a new value only when it differs from the
 * current one, then calls UIDataUpdate.RegisterTestUpdated with this test, so a notification
 * follows each real change. Execution is tracked as a list of task ids that also serves as its own
 * lock object. A test counts as executing while any id remains, and as run once an execution
 * output has been assigned. Clone produces a snapshot that gets its own copy of the task list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.LocationMapping;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Service;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class UITest
    {
        private bool hasPassedBefore;
        private TestDiscoveryData discoveryData;
        private TestExecutionOutput executionOutput;
        private UIComponent uiComponent;
        private TestEntryLocation entryLocation;
        private TestEntryLocation previouslyMappedLocation;
        private string processId;
        private SnapshotComponent snapshotComponent;
        private bool isPinned;
        private bool isIgnored;
        private GridNodeId gridNode;
        public VersionedStateFlag IsPrioritised;
        public VersionedStateFlag IsImpacted;
        public VersionedStateFlag IsImpactionUnexecuted;
        public VersionedStateFlag IsOutOfDate;

        private readonly TestName testName;
        public IDictionary<ComponentUniqueName, NakedLinkedList<CoveredLine>> CoveredLinesOfCodeByComponentUniqueName = new Dictionary<ComponentUniqueName, NakedLinkedList<CoveredLine>>();
        public IDictionary<ComponentUniqueName, IList<CoveredExceptionLine>> CoveredExceptionLinesByComponentUniqueName = new Dictionary<ComponentUniqueName, IList<CoveredExceptionLine>>();

        /// <summary>
        /// Ids of tasks currently running this test. A duplicate id is stored twice, and
        /// List.Remove drops only the first match, so each Add needs its own Remove.
        /// </summary>
        private IList<Guid> executingTasks = new List<Guid>();

        public UITest(TestName testName, TestDiscoveryData discoveryData)
        {
            this.testName = testName;
            // Goes through the setter while the field is still null, so the value is stored and an
            // update is registered for the new test.
            DiscoveryData = discoveryData;
            // Each of the four flags is built with this instance, which ties it to this test.
            IsPrioritised = new VersionedStateFlag(this);
            IsImpacted = new VersionedStateFlag(this);
            IsImpactionUnexecuted = new VersionedStateFlag(this);
            IsOutOfDate = new VersionedStateFlag(this);
        }

        public TestName TestName
        {
            get { return testName; }
        }

        public string LongDisplayName
        {
            get
            {
                // A fixture-level test has no short display name of its own, so a fixed suffix is
                // used; fixture "A.B" gives "A.B.<fixture>".
                if (TestName.IsFixtureTest)
                    return TestName.TestFixtureName + ".<fixture>";
                // The short display name is appended with no separator added here.
                return TestName.TestFixtureName + DiscoveryData.ShortDisplayName;
            }
        }

        public string FriendlyDisplayName
        {
            get
            {
                if (TestName.IsFixtureTest)
                    return TestName.ShortFixtureTypeNameWithParameters + " : " + TestName.GetNamespace() + ".<fixture>";
                return TestName.ShortFixtureTypeNameWithParameters + " : " + DiscoveryData.ShortDisplayName + ": " + TestName.GetNamespace() + ".<fixture>";
            }
        }

        public string Fixture
        {
            get { return TestName.FixtureNameWithParameters; }
        }

        public string Test
        {
            get { return TestName.TestNameWithParameters; }
        }

        public bool HasRun
        {
            // Setting ExecutionOutput back to null makes the test count as not run again.
            get { return executionOutput != null; }
        }

        public bool IsExecuting
        {
            get { return executingTasks.Count > 0; }
        }

        public bool HasPassedBefore
        {
            get
            {
                return hasPassedBefore;
            }
            set
            {
                // Only a real change stores the value and notifies, so repeated assignments of the
                // same value send no extra updates. The setters below follow the same pattern.
                if (hasPassedBefore != value)
                {
                    hasPassedBefore = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public TestDiscoveryData DiscoveryData
        {
            get { return discoveryData; }
            set
            {
                // A null current value always takes the new one. Otherwise IsSameAs decides, so
                // discovery data that compares as the same keeps the existing instance and sends
                // no update.
                if (discoveryData == null || !discoveryData.IsSameAs(value))
                {
                    discoveryData = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public TestExecutionOutput ExecutionOutput
        {
            get { return executionOutput; }
            set
            {
                if (executionOutput != value)
                {
                    executionOutput = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public UIComponent UIComponent
        {
            get { return uiComponent; }
            set
            {
                if (uiComponent != value)
                {
                    uiComponent = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public TestEntryLocation EntryLocation
        {
            get { return entryLocation; }
            set
            {
                if (entryLocation != value)
                {
                    entryLocation = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public TestEntryLocation PreviouslyMappedLocation
        {
            get { return previouslyMappedLocation; }
            set
            {
                if (previouslyMappedLocation != value)
                {
                    previouslyMappedLocation = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public string ProcessId
        {
            get { return processId; }
            set
            {
                if (processId != value)
                {
                    processId = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public SnapshotComponent SnapshotComponent
        {
            get { return snapshotComponent; }
            set
            {
                if (snapshotComponent != value)
                {
                    snapshotComponent = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public bool IsPinned
        {
            get { return isPinned; }
            set
            {
                if (isPinned != value)
                {
                    isPinned = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public bool IsIgnored
        {
            get { return isIgnored; }
            set
            {
                if (isIgnored != value)
                {
                    isIgnored = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public int NumberOfTasksExecutingThisTest
        {
            // Counts entries, so an id added twice is counted twice.
            get { return executingTasks.Count; }
        }

        public GridNodeId GridNode
        {
            get { return gridNode; }
            set
            {
                if (gridNode != value)
                {
                    gridNode = value;
                    UIDataUpdate.RegisterTestUpdated(this);
                }
            }
        }

        public UITest Clone()
        {
            // MemberwiseClone copies fields shallowly. The clone therefore shares the discovery
            // data, the output, both coverage dictionaries and the four flags, which were built
            // with the original instance.
            var clone = (UITest)MemberwiseClone();

            // Only the task list is copied, under the original's lock, so later adds and removes
            // on either object leave the other unchanged.
            lock (executingTasks)
                clone.executingTasks = executingTasks.ToList();

            return clone;
        }

        public IEnumerable<Guid> ExecutingTasks
        {
            get
            {
                return executingTasks;
            }
        }

        public void AddExecutingTask(Guid taskId)
        {
            lock (executingTasks)
                executingTasks.Add(taskId);
            // The notification is raised after the lock is released.
            UIDataUpdate.RegisterTestUpdated(this);
        }

        public void RemoveExecutingTask(Guid taskId)
        {
            lock (executingTasks)
                executingTasks.Remove(taskId);
            // An update is registered even when the id was not in the list.
            UIDataUpdate.RegisterTestUpdated(this);
        }

        public override string ToString()
        {
            // The last-result slot reports false when nothing has run, so a null output is never
            // read; an unrun test gives "Fx.T1, Ignored:False, TasksExecuting:0, Run?False,
            // LastResult:False".
            return string.Format("{0}.{1}, Ignored:{2}, TasksExecuting:{3}, Run?{4}, LastResult:{5}", Fixture, Test, IsIgnored, NumberOfTasksExecutingThisTest, HasRun, HasRun ? ExecutionOutput.IsPass : false);
        }
    }
}
