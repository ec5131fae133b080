/*
 * Moves the editor to the next or previous build failure, failing test or test, measured from the
 * cursor. Navigation-point events add and remove positions in sorted lists, one list per kind of
 * jump. The navigation methods binary-search the relevant list for the cursor position, wrap
 * around at either end and publish a jump request for the chosen position. The update handler and
 * the navigation methods share the lists under one lock, and an engine-disabled event empties all
 * four lists.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Navigation;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.Navigation
{
    public class CodeNavigator
    {
        private readonly List<DocumentPosition> _buildFailureNavigationPoints = new List<DocumentPosition>();
        private readonly List<DocumentPosition> _buildOrTestFailureNavigationPoints = new List<DocumentPosition>();
        private readonly List<DocumentPosition> _failingTestNavigationPoints = new List<DocumentPosition>();
        private readonly List<DocumentPosition> _allTestNavigationPoints = new List<DocumentPosition>();
        /// <summary>
        /// Indexed by point kind. Each entry holds every list a point of that kind belongs in, so a
        /// build failure is also recorded in the build-or-test failure list.
        /// </summary>
        private readonly List<DocumentPosition>[][] _listsByType;
        private readonly object _lockHandle = new object();
        
        public CodeNavigator()
        {
            EventRouter.SubscribeTo<CodeNavigationPointsUpdatedEvent>(codeNavigationPointsUpdated);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);
            
            _listsByType = new List<DocumentPosition>[Enum.GetValues(typeof(CodeNavigationPointKind)).Length][];
            _listsByType[(int) CodeNavigationPointKind.BuildFailure] = new[] { _buildFailureNavigationPoints, _buildOrTestFailureNavigationPoints };
            _listsByType[(int) CodeNavigationPointKind.FailingTest] = new[] { _failingTestNavigationPoints };
            _listsByType[(int) CodeNavigationPointKind.Test] = new[] { _allTestNavigationPoints };
            _listsByType[(int) CodeNavigationPointKind.BuildOrTestFailure] = new[] { _buildOrTestFailureNavigationPoints };
        }

        private void engineDisabled(EngineDisabledEvent e)
        {
            _buildFailureNavigationPoints.Clear();
            _buildOrTestFailureNavigationPoints.Clear();
            _failingTestNavigationPoints.Clear();
            _allTestNavigationPoints.Clear();
        }

        private void codeNavigationPointsUpdated(CodeNavigationPointsUpdatedEvent e)
        {
            lock (_lockHandle)
            {
                foreach (var point in e.RemovedPoints)
                {
                    foreach (var list in _listsByType[(int) point.PointKind])
                        removePoint(point, list);
                }

                foreach (var point in e.AddedPoints)
                {
                    foreach (var list in _listsByType[(int) point.PointKind])
                        addPoint(point, list);
                }
            }
        }

        private void addPoint(CodeNavigationPoint point, List<DocumentPosition> list)
        {
            // When the position is absent, BinarySearch returns the bitwise complement of the
            // insertion index. For example, adding b to [a, c] gives -2, and ~(-2) is 1, so
            // inserting there keeps the list sorted. A position already present is not added
            // again.
            var index = list.BinarySearch(point.Position);
            if (index < 0)
            {
                index = ~index;
                list.Insert(index, point.Position);
            }
        }

        private void removePoint(CodeNavigationPoint point, List<DocumentPosition> list)
        {
            // Only an exact match is removed; a position not in the list is ignored.
            var index = list.BinarySearch(point.Position);
            if (index >= 0 && index < list.Count)
                list.RemoveAt(index);
        }

        public void NavigateToNextBuildFailure()
        {
            navigateToNextPoint(_buildFailureNavigationPoints);
        }

        public void NavigateToNextBuildOrTestFailure()
        {
            navigateToNextPoint(_buildOrTestFailureNavigationPoints);
        }

        public void NavigateToNextFailingTest()
        {
            navigateToNextPoint(_failingTestNavigationPoints);
        }

        public void NavigateToNextTest()
        {
            navigateToNextPoint(_allTestNavigationPoints);
        }

        public void NavigateToPreviousBuildFailure()
        {
            navigateToPreviousPoint(_buildFailureNavigationPoints);
        }

        public void NavigateToPreviousBuildOrTestFailure()
        {
            navigateToPreviousPoint(_buildOrTestFailureNavigationPoints);
        }

        public void NavigateToPreviousFailingTest()
        {
            navigateToPreviousPoint(_failingTestNavigationPoints);
        }

        public void NavigateToPreviousTest()
        {
            navigateToPreviousPoint(_allTestNavigationPoints);
        }

        private void navigateToNextPoint(List<DocumentPosition> list)
        {
            var currentPosition = ServiceLocator.Get<IAddInEditorWindowManager>().GetCurrentDocumentPosition();
            
            lock (_lockHandle)
            {
                if (list.Count == 0)
                    return;

                var index = list.BinarySearch(currentPosition);
                if (index < 0)
                    index = ~index;
                else
                    index += 1;

                if (index >= list.Count)
                    index = 0;

                var position = list[index];
                
                // Line and character indexes are converted to one-based values for the jump
                // request.
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(position.DocumentFilePath, position.LineIndex + 1, position.CharIndex + 1));
            }
        }

        public void navigateToPreviousPoint(List<DocumentPosition> list)
        {
            var currentPosition = ServiceLocator.Get<IAddInEditorWindowManager>().GetCurrentDocumentPosition();
            
            lock (_lockHandle)
            {
                if (list.Count == 0)
                    return;

                // Whether or not the cursor is on a point, subtracting one from the search result
                // gives the last point before it. With points at 10, 20 and 30, a cursor on 20
                // goes to 10, and a cursor before 10 gives -1, which wraps to 30.
                var index = list.BinarySearch(currentPosition);
                if (index < 0)
                    index = ~index;

                index -= 1;

                if (index < 0)
                    index = list.Count - 1;

                var position = list[index];
                
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(position.DocumentFilePath, position.LineIndex + 1, position.CharIndex + 1));
            }
        }
    }
}
