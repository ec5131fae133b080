/*
 * Context command that runs tests on a chosen grid node. The constructor seeds a set of known
 * nodes with the local node and keeps it current from node added and node removed events.
 * GetSubmenuData exposes that set keyed by each node's string form, and the chosen GridNodeId
 * reaches Execute among the context objects. Execute filters the resolved tests by what the node
 * can run, publishes a notification when any are rejected and runs the rest in a new process on
 * that node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Notifier;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class RunTestsOnServerCommand : IContextualCommand
    {
        /// <summary>
        /// The set is changed by the event handlers registered in the constructor. The local node
        /// is present from the start, but a removal event for it would drop it like any other node.
        /// </summary>
        private HashSet<GridNodeId> _knownGridNodes;

        public RunTestsOnServerCommand()
        {
            _knownGridNodes = new HashSet<GridNodeId> {GridNodeId.Local };

            EventRouter.SubscribeTo<GridNodeAddedEvent>(e => _knownGridNodes.Add(e.NodeId));
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(e => _knownGridNodes.Remove(e.NodeId));
        }

        public IDictionary<string, object> GetSubmenuData()
        {
            // Keys come from ToString, and ToDictionary throws ArgumentException if two nodes give
            // the same text.
            return _knownGridNodes.ToDictionary(n => n.ToString(), n => (object)n);
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(TestName), typeof(ComponentUniqueName), typeof(GridNodeId), typeof(UINamespace), typeof(UICategory) };
        }

        public int Precedence
        {
            get
            {
                return 260;
            }
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return "Run" + adjective + StringExtensions.PluraliseWhere("test", contextualObjects.OfType<TestName>().Count() != 1) + " on server";
        }

        public string SubmenuName { get { return null; } }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testsToRun = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects);
                // Single() requires exactly one GridNodeId in the context; none or several throw
                // inside the engine delegate.
                var node = contextualObjects.OfType<GridNodeId>().Single();

                var gridClient = ServiceLocator.Get<IGridClient>();
                var validTests = new List<ModelTest>(testsToRun.Count);
                var allExecuteableTestsSelected = true;

                foreach (var test in testsToRun)
                {
                    if (gridClient.CheckTestCanBeExecutedByNode(node, test))
                    {
                        validTests.Add(test);
                    }
                    else
                    {
                        // One rejected test is enough to publish the notification, yet the
                        // accepted tests still run. For example, five resolved tests with two
                        // rejected run three and publish one notification.
                        allExecuteableTestsSelected = false;
                    }
                }

                if (!allExecuteableTestsSelected)
                {
                    EventRouter.Publish(new StandardNotificationEvent("Unable to run the test because of capability constraints or configured filters", false));
                }

                if (validTests.Count > 0)
                {
                    var runner = new ModelTestExecutor();
                    runner.ExecuteTests(validTests, runTestsInNewProcess: true, serverToExecuteOn: node);
                }


            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public Image Image
        {
            get { return ContextualCommandResources.ServerRun; }
        }
    }
}
