/*
 * Offers, under the Advanced submenu, a command that debugs the selected tests, components,
 * namespaces or categories in a task runner process that is already running. Inside queued engine
 * work, it expands the selection into individual model tests and hands them to a new
 * ModelTestExecutor. It is enabled only when the setting to terminate task runner tasks on
 * execution completion is off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Core.Settings;
using nCrunch.Common;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class DebugTestsInExistingProcessCommand : IContextualCommand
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
            // Singular only when exactly one TestName is selected. A selection of containers alone
            // reads as plural.
            return "Debug" + adjective + "test".PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1) + " in existing task runner process";
        }

        public string SubmenuName => "&Advanced";

        public void Execute(object[] contextualObjects)
        {
            EngineActionRequester.QueueCodeWithinEngine(
                () =>
                {
                    IList<ModelTest> tests = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(contextualObjects, false, false);
                    var executor = new ModelTestExecutor();
                    // The second argument, false, is the only difference from the new-process
                    // command, which passes true here.
                    executor.ExecuteTests(tests, false, true, null);
                });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Disabled whenever the terminate-on-completion setting is on or nothing is selected.
            // Both conditions must hold for the command to be enabled.
            return contextualObjects.Any() && !ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get();
        }

        public Image Image => ContextualCommandResources.DebugRecycle;
    }
}
