/*
 * Sets a temporary breakpoint on the selected line and debugs the single test supplied in the
 * context. CanExecute requires exactly one SelectedDocumentLine and exactly one SimplifiedTest,
 * and Execute relies on that for its Single calls. The test is resolved by its TestName from the
 * model data store inside queued engine code, and a debug run is started only when the lookup
 * finds something.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class BreakIntoSpecificTestOnLineCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData() => null;

        public Type[] GetApplicableContextualObjectTypes() =>
            new[]
            {
                typeof(SelectedDocumentLine),
                typeof(SimplifiedTest),
            };

        public int Precedence => 69;

        /// <summary>
        /// The adjective is padded by the controller, for example " failing ", which gives "Break
        /// into this failing test at this line".
        /// </summary>
        public string GetName(object[] contextualObjects, string adjective) =>
            $"Break into this{adjective}test at this line";

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            var selecedLine = contextualObjects.OfType<SelectedDocumentLine>().Single();
            var debugger = ServiceLocator.Get<IDebugger>();

            // The breakpoint is placed before the engine work is queued, so it is in place when
            // debugging begins.
            debugger.SetTemporaryBreakpoint(selecedLine.DocumentFilePath, selecedLine.LineNumber);

            var testTargeted = contextualObjects.OfType<SimplifiedTest>().Single();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testResolved = ServiceLocator.Get<IModelDataStore>()
                    .ResolveFlattenedTestsFromObjects(new object[] { testTargeted.TestName }, false, false);

                if (testResolved.Count > 0)
                {
                    var executor = new ModelTestExecutor();
                    // Every resolved test is passed on here, whereas BreakIntoLineCommand passes
                    // only the first.
                    executor.ExecuteTests(testResolved, reconfigureWorkspacePerTest: true, isDebugRun: true);
                }
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            var coverageMarkers = contextualObjects.OfType<SelectedDocumentLine>().ToArray();
            // Execute takes the line with Single, so any count other than one must be rejected
            // here.
            if (coverageMarkers.Count() != 1)
                return false;

            var tests = contextualObjects.OfType<SimplifiedTest>().ToArray();
            // The test need not have run; any single test qualifies.
            return tests.Count() == 1;
        }

        public Image Image => ContextualCommandResources.DebugBreak;
    }
}
