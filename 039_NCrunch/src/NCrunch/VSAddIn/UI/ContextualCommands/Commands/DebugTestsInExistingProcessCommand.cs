/*
 * Debugs the tests behind selected tests, components, namespaces or categories in an existing
 * runner process. The data store flattens the selection into individual tests, which are then
 * passed to a new UITestExecutor. The command is offered only when the client config does not
 * terminate test runner tasks when execution completes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.Images;
using nCrunch.VSAddIn.UITestExecutionLogic;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
    public class DebugTestsInExistingProcessCommand : IContextualCommand
    {
        /// <summary>
        /// Resolved once in the constructor, so the IUIDataStore service must be registered before
        /// this command is created.
        /// </summary>
        private readonly IUIDataStore uiDataStore;

        public DebugTestsInExistingProcessCommand()
        {
            uiDataStore = ServiceLocator.Get<IUIDataStore>();
        }

        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[] { typeof(TestName), typeof(UIComponent), typeof(UINamespace), typeof(UICategory) };
        }

        public int Precedence
        {
            get { return 60; }
        }

        public string GetDescription(object[] contextualObjects, string adjective)
        {
            // Only TestName objects are counted. Exactly one TestName gives "test"; two components
            // and no TestNames give "tests".
            return @"Debug " + adjective + "test".PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1) + " in existing process";
        }

        public string SubmenuName
        {
            get { return "Debug"; }
        }

        public void Execute(object[] contextualObjects)
        {
            // Containers such as components, namespaces and categories are expanded here into a
            // flat list of tests.
            var tests = uiDataStore.ResolveFlattenedTestsFromObjects(contextualObjects, false, false);
            new UITestExecutor().ExecuteTests(tests, false, true, null);
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Reads the config on each call, so a change to the termination setting takes effect
            // the next time the command is checked.
            return contextualObjects.Any() && !ServiceLocator.Get<IClientConfig>().TerminateTestRunnerTasksOnExecutionComplete;
        }

        public Image Image
        {
            get { return UiImages.attach_to_process; }
        }
    }
}
