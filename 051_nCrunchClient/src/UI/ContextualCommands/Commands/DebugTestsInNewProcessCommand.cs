/*
 * Offers a top-level command that debugs the selected tests, components, namespaces or categories
 * in a fresh task runner process. Inside queued engine work, the selection is expanded through the
 * data store into individual model tests, which a new ModelTestExecutor receives. The arguments
 * match the existing-process command apart from the second, which is true here. Any non-empty
 * selection enables it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class DebugTestsInNewProcessCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (TestName),
                       typeof (ComponentUniqueName),

                       // UI commands
                       typeof (UINamespace),
                       typeof (UICategory),
                   };
        }

        public int Precedence => 60;

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Only TestName items are counted, so one test reads "test", while two tests, or a
            // component with no TestName selected, read "tests".
            return "Debug" + adjective + "test".PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1) + " in new task runner process";
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    // The two false flags are the ones the churn and existing-process commands
                    // also pass, so all three resolve a selection into the same flattened test
                    // list.
                    IList<ModelTest> tests = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects, false, false);
                    var executor = new ModelTestExecutor();
                    executor.ExecuteTests(tests, true, true, null);
                });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public Image Image => ContextualCommandResources.DebugPlus;
    }
}
