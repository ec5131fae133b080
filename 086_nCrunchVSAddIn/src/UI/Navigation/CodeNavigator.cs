/*
 * Keeps sorted lists of document positions for build failures, tests, failing tests and combined
 * build/test errors, and moves the editor to the next or previous entry relative to the current
 * position. The constructor subscribes to routed events and builds a table that maps each point
 * kind to the lists that kind feeds. A build problem feeds both the build-failure list and the
 * combined list. Additions, removals and navigation all run under one lock. Navigation wraps
 * around at either end of a list and publishes a jump request with one-based line and column.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Navigation;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.Navigation
{
    public class CodeNavigator
    {
        /// <summary>
        /// Indexed by the integer value of CodeNavigationPointKind; each slot holds the lists that
        /// a point of that kind is inserted into or removed from.
        /// </summary>
        private readonly List<DocumentPosition>[][] pointTable;

        private readonly List<DocumentPosition> buildFailures     = new List<DocumentPosition>();
        /// <summary>
        /// Shared by BuildProblem and TestError points, so both kinds sit in one ordering here.
        /// </summary>
        private readonly List<DocumentPosition> buildTestErrors   = new List<DocumentPosition>();
        private readonly List<DocumentPosition> testFailures      = new List<DocumentPosition>();
        private readonly List<DocumentPosition> tests             = new List<DocumentPosition>();
        private readonly object                 lockObj = new object();

        public CodeNavigator()
        {
            EventRouter.SubscribeTo<CodeNavigationPointsUpdatedEvent>(CodeNavigationPointsUpdated);
            EventRouter.SubscribeTo<EngineDisabledEvent>(handleEngineDisabled);
            
            // Sized by the number of enum values, so the cast kind is a valid index only while
            // those values run from zero with no gaps.
            pointTable = new List<DocumentPosition>[Enum.GetValues(typeof(CodeNavigationPointKind)).Length][];

            pointTable[(int) CodeNavigationPointKind.BuildProblem] = new[] {buildFailures, buildTestErrors};
            pointTable[(int) CodeNavigationPointKind.TestIntroduced] = new[] {tests};
            pointTable[(int) CodeNavigationPointKind.TestFailure] = new[] {testFailures};
            pointTable[(int) CodeNavigationPointKind.TestError] = new[] {buildTestErrors};
        }

        private void handleEngineDisabled(EngineDisabledEvent e)
        {
            buildFailures.Clear();
            buildTestErrors.Clear();
            testFailures.Clear();
            tests.Clear();
        }

        private void CodeNavigationPointsUpdated(CodeNavigationPointsUpdatedEvent e)
        {
            lock (lockObj)
            {
                // Removals are applied before additions, so a position that is both removed and
                // added in one event ends up present.
                foreach (var r in e.RemovedPoints)
                    foreach (var l in pointTable[(int)r.PointKind])
                        removePoint(r, l);
                foreach (var p in e.AddedPoints)
                    foreach (var l in pointTable[(int) p.PointKind])
                        insertPoint(p, l);
            }
        }

        private void insertPoint(CodeNavigationPoint p, List<DocumentPosition> l)
        {
            // BinarySearch needs the list to stay sorted by DocumentPosition's default comparison;
            // a negative result is the bitwise complement of the insertion index.
            var index = l.BinarySearch(p.Position);
            // A position already present is not inserted again, so each list holds no duplicates.
            if (index < 0)
            {
                index = ~index;
                l.Insert(index, p.Position);
            }
        }

        private void removePoint(CodeNavigationPoint p, List<DocumentPosition> l)
        {
            // Only an exact match is removed; a position not in the list leaves it unchanged.
            var index = l.BinarySearch(p.Position);
            if (index >= 0 && index < l.Count)
                l.RemoveAt(index);
        }

        public void NavigateToNextBuildFailure()
        {
            navigateToNextPoint(buildFailures);
        }

        public void NavigateToNextBuildOrTestFailure()
        {
            navigateToNextPoint(buildTestErrors);
        }

        public void NavigateToNextFailingTest()
        {
            navigateToNextPoint(testFailures);
        }

        public void NavigateToNextTest()
        {
	        navigateToNextPoint(tests);
        }

        public void NavigateToPreviousBuildFailure()
        {
            navigateToPreviousPoint(buildFailures);
        }

        public void NavigateToPreviousBuildOrTestFailure()
        {
            navigateToPreviousPoint(buildTestErrors);
        }

        public void NavigateToPreviousFailingTest()
        {
            navigateToPreviousPoint(testFailures);
        }

        public void NavigateToPreviousTest()
        {
	        navigateToPreviousPoint(tests);
        }

        private void navigateToNextPoint(List<DocumentPosition> list)
        {
			var currentPosition = ServiceLocator.Get<IEditorWindowManager>().GetCurrentDocumentPosition();
					
            lock (lockObj)
            {
                if (list.Count == 0)
                    return;

                // Example with entries A<B<C: the caret exactly on B gives 1, stepped to 2 (C);
                // the caret between B and C gives insertion index 2, also C; the caret after C
                // gives 3, which wraps to 0 (A).
                int index = list.BinarySearch(currentPosition);
                if (index < 0)
                    index = ~index;
                else
                    index++;

                if (index >= list.Count)
                    index = 0;

                var point = list[index];
					
                // Stored line and character indexes are zero-based, while the jump request takes
                // one-based values.
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(point.DocumentFilePath, point.LineIndex + 1, point.CharIndex + 1));
            }
        }

        public void navigateToPreviousPoint(List<DocumentPosition> list)
        {
	        var currentPosition = ServiceLocator.Get<IEditorWindowManager>().GetCurrentDocumentPosition();

	        lock (lockObj)
            {
                if (list.Count == 0)
                    return;

                // Example with entries A<B<C: the caret on B gives 1, stepped back to 0 (A); the
                // caret between A and B gives insertion index 1, also A; the caret before A gives
                // 0, which steps to -1 and wraps to the last entry, C.
                int index = list.BinarySearch(currentPosition);
                if (index < 0)
                    index = ~index;

                index--;

                if (index < 0)
                    index = list.Count - 1;

                var point = list[index];
					
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(point.DocumentFilePath, point.LineIndex + 1, point.CharIndex + 1));
            }
        }
    }
}
