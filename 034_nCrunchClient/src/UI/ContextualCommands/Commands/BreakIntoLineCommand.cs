/*
 * Sets a temporary breakpoint on the selected line and then debugs one test that covers that line.
 * When the relevant tests include one that has run and failed, that test is chosen; otherwise the
 * test that sorts first by display name is chosen. CanExecute requires exactly one coverage marker
 * and exactly one selected line. It also needs more than one relevant test, or at least one when
 * an under-cursor context is present. Execute sets the breakpoint straight away and queues the
 * test lookup and the debug run within the engine.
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
    public class BreakIntoLineCommand : IContextualCommand
    {
        /// <summary>
        /// The controller offers this command only when the context holds at least one of these
        /// types, and it passes only objects of these types to GetName, CanExecute and Execute.
        /// </summary>
        public Type[] GetApplicableContextualObjectTypes() =>
            new[]
            {
                typeof(CoverageMarker),
                typeof(SimplifiedTest),
                typeof(SelectedDocumentLine),
                typeof(UnderCursorContext)
            };

        /// <summary>
        /// The controller sorts commands by this value in descending order and adds each one to the
        /// start of the menu, so a lower value is placed higher in the menu.
        /// </summary>
        public int Precedence => 69;

        public string GetName(object[] contextualObjects, string adjective)
        {
            // The adjective arrives already padded with spaces, so the placeholder needs none: an
            // empty adjective becomes " " and gives "Break into the first test at this line".
            return contextualObjects.OfType<SimplifiedTest>().Any(t => t.HasRun && t.IsFail) ? 
                $"Break into the first failing{adjective}test at this line" : 
                $"Break into the first{adjective}test at this line";
        }

        public string SubmenuName => null;

        public IDictionary<string, object> GetSubmenuData() => 
            null;

        public void Execute(object[] contextualObjects)
        {
            // Single throws unless there is exactly one of each; CanExecute checks both counts
            // first.
            var selecedLine = contextualObjects.OfType<SelectedDocumentLine>().Single();
            var marker = contextualObjects.OfType<CoverageMarker>().Single();

            var debugger = ServiceLocator.Get<IDebugger>();

            // The breakpoint is set before the run is queued, so it already exists when the debug
            // run starts.
            debugger.SetTemporaryBreakpoint(selecedLine.DocumentFilePath, selecedLine.LineNumber);

            // Sorting the boolean in descending order puts tests that ran and failed first, and
            // ties are broken by name. For example, with failed "B" and passed "A", "B" is chosen.
            var testTargeted = marker.GetRelevantTests()
                .Select(t => t.Test)
                .OrderByDescending(x => x.HasRun && x.IsFail)
                .ThenBy(x => x.DisplayName)
                .FirstOrDefault();

            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var testResolved = ServiceLocator.Get<IModelDataStore>()
                    .ResolveFlattenedTestsFromObjects(new object[] { testTargeted.TestName }, false, false);

                // Only the first resolved test is debugged, one test per workspace configuration.
                if (testResolved.Count > 0)
                {
                    var executor = new ModelTestExecutor();
                    executor.ExecuteTests(new[] { testResolved.First() }, reconfigureWorkspacePerTest: true, isDebugRun: true);
                }
            });
        }

        public bool CanExecute(object[] contextualObjects)
        {
            var coverageMarkers = contextualObjects.OfType<CoverageMarker>().ToArray();
            if (coverageMarkers.Count() != 1)
                return false;

            if (contextualObjects.OfType<SelectedDocumentLine>().Count() != 1)
                return false;

            var coverageMarker = coverageMarkers.Single();
            // Without an under-cursor context at least two relevant tests are needed. For example,
            // one covering test and no UnderCursorContext gives false.
            return coverageMarker.GetRelevantTests().Count > 1 || (coverageMarker.GetRelevantTests().Count > 0 && contextualObjects.OfType<UnderCursorContext>().Any());
        }

        public Image Image => ContextualCommandResources.DebugBreak;
    }
}
