/*
 * Context command that, inside queued engine code, resolves the context objects into flattened
 * tests and runs them with ModelTestExecutor, passing runTestsInNewProcess: true. It shares its
 * types, its precedence of 50 and its naming pattern with the existing-process command. It has no
 * submenu and no setting check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class RunTestsInNewProcessCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] {typeof(TestName), typeof(ComponentUniqueName), typeof(UINamespace), typeof(UICategory)};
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
            // Zero TestNames, or two or more, set the plural flag, so a component-only selection
            // uses it.
            return "Run" + adjective + StringExtensions.PluraliseWhere("test", (contextualObjects.OfType<TestName>().Count() != 1)) + " in new task runner process";
        }

        public string SubmenuName { get { return null; } }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testsToRun = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects);
                var runner = new ModelTestExecutor();

                runner.ExecuteTests(testsToRun, runTestsInNewProcess: true);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Any non-empty context enables the command.
            return contextualObjects.Any();
        }

        public Image Image
        {
            get { return ContextualCommandResources.RunPlus; }
        }
    }
}
