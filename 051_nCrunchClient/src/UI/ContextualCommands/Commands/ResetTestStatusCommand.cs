/*
 * Context command, placed under the Advanced submenu, that resets the status of resolved tests. In
 * queued engine code it flattens the context objects into tests. Then, inside one ModelDataUpdate
 * scope, it clears each test's execution output and removes the test from the persisted coverage
 * database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Persistence;
using nCrunch.Common;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class ResetTestStatusCommand : IContextualCommand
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
            get { return 75; }
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Zero TestNames, as in a namespace-only selection, also counts as multiple.
            var multiple = contextualObjects.OfType<TestName>().Count() != 1;
            return "Reset" + adjective + StringExtensions.PluraliseWhere("test", multiple) + " status";
        }

        public string SubmenuName
        {
            get { return "&Advanced"; }
        }

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testsToReset = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects);
                var persister = ServiceLocator.Get<IClientModelPersister>();

                // Both changes for every test happen inside the same using scope, which is
                // disposed after the loop even if a step throws.
                using (new ModelDataUpdate())
                {
                    foreach (var test in testsToReset)
                    {
                        test.ExecutionOutput = null;
                        persister.ModelData.CoverageDatabase.RemoveTestFromDatabase(test);
                    }
                }
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Any non-empty context enables the command; no type check is made.
            return contextualObjects.Any();
        }

        public Image Image
        {
            get { return ContextualCommandResources.Reset; }
        }
    }
}
