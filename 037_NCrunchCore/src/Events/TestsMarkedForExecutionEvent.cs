/*
 * Routed event describing a test run request for one snapshot component. Every option except the
 * component is optional: the three flags default to false, and the target test list and the node
 * default to null. All values are set once in the constructor and exposed read-only, and the event
 * gives no summary.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Core.Events
{
    public class TestsMarkedForExecutionEvent : RoutedEvent
    {
        public TestsMarkedForExecutionEvent(SnapshotComponent componentToTest, 
            bool executePassively = false, bool useDebugger = false, bool runInNewProcess = false,
            IList<TestName> testsToTarget = null, GridNodeId nodeToExecuteOn = null)
        {
            ComponentToTest = componentToTest;
            TestsToTarget = testsToTarget;

            ExecutePassively = executePassively;
            UseDebugger = useDebugger;
            RunInNewProcess = runInNewProcess;
            NodeToExecuteOn = nodeToExecuteOn;
        }

        public SnapshotComponent ComponentToTest { get; private set; }
        public GridNodeId NodeToExecuteOn { get; private set; }
        public bool ExecutePassively { get; private set; }
        public bool UseDebugger { get; private set; }
        public IList<TestName> TestsToTarget { get; private set; }
        public bool RunInNewProcess { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
