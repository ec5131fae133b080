/*
 * Offers a menu command that sets a temporary debugger breakpoint on the selected line and then
 * runs one test that covers it, preferring failed tests. The name, the applicability check and the
 * execution all read the same filtered object array that the controller passes in, and Execute
 * relies on CanExecute having passed first.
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
    public class BreakIntoLineCommand : IContextualCommand
    {
        #region Public methods

        public Type[] GetApplicableContextualObjectTypes() =>
            new[]
            {
                typeof (CoverageMarker),
                typeof (SimplifiedTest),
                typeof (SelectedDocumentLine),
                typeof (UnderCursorContext)
            };

        /// <summary>
        /// The controller lists lower precedence values higher in the menu and picks the lowest
        /// executable one as the default command.
        /// </summary>
        public int Precedence => 69;

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The adjective arrives already padded with spaces, so an empty one yields "Break into
            // the first test at this line".
            var anyFailedTests = contextualObjects.OfType<SimplifiedTest>().Any(t => t.HasRun && t.IsFail);

            return anyFailedTests
                ? "Break into the first failing" + adjective + "test at this line"
                : "Break into the first" + adjective + "test at this line";
        }

        public string SubmenuName => null;

        public IDictionary<string, object> GetSubmenuData() => null;

        public void Execute(object[] contextualObjects)
        {
            // Both Single calls assume CanExecute held and the context has exactly one selected
            // line. CanExecute checks that exactly one line is present.
            var selectedLine = contextualObjects.OfType<SelectedDocumentLine>().Single();
            var selectedMarker = contextualObjects.OfType<CoverageMarker>().Single();
            ServiceLocator.Get<IDebugger>().SetTemporaryBreakpoint(selectedLine.DocumentFilePath, selectedLine.LineNumber);

            var relevantTests = selectedMarker.GetRelevantTests();
            // Tests that have run and failed sort first, then tests sort by display name; given a
            // passed "A" and a failed "B", "B" is chosen.
            var testTargeted = relevantTests
                .Select(t => t.Test)
                .OrderByDescending(x => x.HasRun && x.IsFail)
                .ThenBy(x => x.DisplayName)
                .FirstOrDefault();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                // Runs on the engine and resolves the chosen test's name back to model tests; if
                // nothing resolves, no test runs, and otherwise only the first resolved test is
                // executed.
                var tests = ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(new object[] { testTargeted.TestName }, false, false);

                if (tests.Count > 0)
                    new ModelTestExecutor().ExecuteTests(new[] { tests.First() }, true, true, null);
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            var markers = contextualObjects.OfType<CoverageMarker>().ToArray();

            if (markers.Count() != 1)
                return false;

            if (contextualObjects.OfType<SelectedDocumentLine>().Count() != 1)
                return false;

            var selectedMarker = markers.Single();
            
            // A single covering test is enough only when an UnderCursorContext is present; for
            // example, one relevant test and no cursor context gives false.
            return (selectedMarker.GetRelevantTests().Count > 1)
                || (selectedMarker.GetRelevantTests().Count > 0 && contextualObjects.OfType<UnderCursorContext>().Any());
        }

        public System.Drawing.Image Image => ContextualCommandResources.DebugBreak;

        #endregion
    }
}
