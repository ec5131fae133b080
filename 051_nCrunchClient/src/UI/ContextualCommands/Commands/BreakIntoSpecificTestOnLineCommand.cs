/*
 * Offers a menu command for one chosen test at one selected line. It sets a temporary breakpoint
 * there, then queues engine work that resolves that test's name and runs it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;

#endregion

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class BreakIntoSpecificTestOnLineCommand : IContextualCommand
    {
        #region IContextualCommand methods

        public IDictionary<string, object> GetSubmenuData() => null;

        public Type[] GetApplicableContextualObjectTypes() => new[] { typeof(SelectedDocumentLine), typeof(SimplifiedTest) };

        public int Precedence => 69;

        public string GetName(object[] contextualObjects, string adjective) => "Break into this" + adjective + "test at this line";

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            var selectedLine = contextualObjects.OfType<SelectedDocumentLine>().Single();
            ServiceLocator.Get<IDebugger>().SetTemporaryBreakpoint(selectedLine.DocumentFilePath, selectedLine.LineNumber);

            // Single holds here because CanExecute demands exactly one SimplifiedTest among the
            // objects passed in.
            var testTargeted = contextualObjects.OfType<SimplifiedTest>().Single();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var tests = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(new object[] { testTargeted.TestName }, false, false);

                // Every test resolved from the name is passed to the executor, unlike the
                // first-only choice made by the line-wide break command.
                if (tests.Count > 0)
                    new ModelTestExecutor().ExecuteTests(tests, true, true, null);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            // Both counts must be exactly one, so zero or several selected lines or tests hide the
            // command.
            if (contextualObjects.OfType<SelectedDocumentLine>().ToArray().Count() != 1)
                return false;

            if (contextualObjects.OfType<SimplifiedTest>().ToArray().Count() != 1)
                return false;

            return true;
        }

        public System.Drawing.Image Image => ContextualCommandResources.DebugBreak;

        #endregion
    }
}
