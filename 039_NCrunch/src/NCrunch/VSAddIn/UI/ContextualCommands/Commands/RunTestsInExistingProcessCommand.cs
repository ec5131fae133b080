/*
 * Runs the tests behind a context-menu selection of tests, components, namespaces or categories.
 * Execute flattens the selection into tests through the UI data store and passes them to a fresh
 * UITestExecutor, while CanExecute decides whether the command is offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Common;
using Image = System.Drawing.Image;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
    public class RunTestsInExistingProcessCommand : IContextualCommand
    {
        private readonly IUIDataStore _data;

        public RunTestsInExistingProcessCommand()
        {
            // The data store is resolved once here, so the ServiceLocator must already hold an
            // IUIDataStore when the command is constructed.
            _data = ServiceLocator.Get<IUIDataStore>();
        }

        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                {
                    typeof (TestName),
                    typeof (UIComponent),
                    typeof (UINamespace), 
                    typeof (UICategory)
                };
        }

        public int Precedence
        {
            get { return 50; }
        }

        public string GetDescription(object[] contextualObjects, string adjective)
        {
            // The word for tests is pluralised unless exactly one TestName is selected; two
            // components with no TestName gives a count of 0, so it is plural.
            return Strings.RUN_EXISTING_PROCESS_DESC + adjective + Strings.TESTS.PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1) + Strings.IN_EXISTING_PROCESS;
        }

        public string SubmenuName
        {
            get { return Strings.RUN_TESTS_SUBMENU; }
        }

        public void Execute(object[] contextualObjects)
        {
            var target = _data.ResolveFlattenedTestsFromObjects(contextualObjects, false, false);

            var executor = new UITestExecutor();
            // A new executor is created for each call, so no executor state carries over between
            // runs.
            executor.ExecuteTests(target, false, false, null);
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // The command is disabled for an empty selection, or when the client config terminates
            // test runner tasks once execution completes.
            return contextualObjects.Any() && !ServiceLocator.Get<IClientConfig>().TerminateTestRunnerTasksOnExecutionComplete;
        }

        public Image Image
        {
            get { return Resources.Retry; }
        }
    }
}
