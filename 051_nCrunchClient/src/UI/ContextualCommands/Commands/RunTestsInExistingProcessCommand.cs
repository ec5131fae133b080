/*
 * Context command, placed under the Advanced submenu, that runs resolved tests with
 * ModelTestExecutor without the runTestsInNewProcess flag. It is offered only while the
 * TerminateTestRunnerTasksOnExecutionComplete setting is off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class RunTestsInExistingProcessCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(TestName), typeof(ComponentUniqueName), typeof(UINamespace), typeof(UICategory) };
        }

        public int Precedence
        {
            get
            {
                return 50;
            }
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            return "Run" + adjective + StringExtensions.PluraliseWhere("test", contextualObjects.OfType<TestName>().Count() != 1) + " in existing task runner process";
        }

        public string SubmenuName { get { return "&Advanced"; } }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testsToRun = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects);
                var runner = new ModelTestExecutor();

                // This call uses default arguments, unlike the new-process and server commands,
                // which pass runTestsInNewProcess: true.
                runner.ExecuteTests(testsToRun);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // The setting is read on each call. While it is on, the command is disabled even for a
            // non-empty selection, and an empty selection is always disabled.
            return contextualObjects.Any() && !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get();
        }

        public Image Image
        {
            get { return ContextualCommandResources.RunRecycle; }
        }
    }
}
