/*
 * Keeps a container of navigation points, indexed by document path, test and component, in step
 * with model events. Build completions and component removals control build-failure points per
 * component. Test updates, location registrations and model alignment rebuild each test's entry,
 * failing-entry and failure points. Line-map events move or drop the points in a remapped file.
 * Most handlers compute the required points for one key and diff them against the points stored
 * under that key through synchroniseNavigationPoints. Every removal and addition is recorded in a
 * CodeNavigationIndexUpdate that lives for the duration of the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;

namespace nCrunch.Client.Navigation
{
    public class CodeNavigationSynchroniser
    {                                                                                         
        /// <summary>
        /// GetByKey receives the NavigationPointIndexes values 0, 1 and 2 as index numbers. The
        /// order of the indexes here must therefore match that enum.
        /// </summary>
        private MultiIndexContainer<CodeNavigationPoint> _navigationPoints = new MultiIndexContainer<CodeNavigationPoint>(
            new ContainedIndex<CodeNavigationPoint>(x => x.Position.DocumentFilePath),
            new ContainedIndex<CodeNavigationPoint>(x => x.Test),
            new ContainedIndex<CodeNavigationPoint>(x => x.Component)
        );
        private enum NavigationPointIndexes
        {
            Document,
            Test,
            Component
        }

        public CodeNavigationSynchroniser()
        {
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(primaryBuildCompleted);
            EventRouter.SubscribeTo<ComponentRemovedEvent>(componentRemoved);
            EventRouter.SubscribeTo<TestLocationsRegisteredEvent>(testLocationsRegistered);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(testDataUpdated);
            EventRouter.SubscribeTo<ModelCodeMemberLinesMappedEvent>(codeMemberLinesMapped);
            EventRouter.SubscribeTo<ClientModelAlignedEvent>(clientModelAligned);
        }

        /// <summary>
        /// Missing model data is treated as having no tests. Each test's points are then recomputed
        /// and reconciled.
        /// </summary>
        private void clientModelAligned(ClientModelAlignedEvent obj)
        {
            var modelData = ServiceLocator.Get<IClientModelPersister>().ModelData;
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                foreach (var test in modelData?.Tests ?? new ModelTest[0])
                    ensureTestDataIsUpToDateInIndexes(test, secondaryKeys);
            }
        }

        /// <summary>
        /// Updated tests are reconciled first, then every point stored under each removed test's
        /// name is dropped.
        /// </summary>
        private void testDataUpdated(TestDataUpdatedEvent e)
        {
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                foreach (var updatedTest in e.UpdatedTests)
                    ensureTestDataIsUpToDateInIndexes(updatedTest, secondaryKeys);

                foreach (var removedTest in e.RemovedTests)
                    removeTestFromIndexes(removedTest, secondaryKeys);
            }
        }

        private void codeMemberLinesMapped(ModelCodeMemberLinesMappedEvent e)
        {
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                // Copied to an array so the points are taken before the container is changed.
                foreach (var point in _navigationPoints.GetByKey((int) NavigationPointIndexes.Document, e.CodeMember.FilePath).ToArray())
                {
                    if (e.LineMap == null)
                    {
                        secondaryKeys.RemovedPoints.Add(point);
                        continue;
                    }

                    var oldLine = point.Position.LineIndex;
                    var newLine = e.LineMap.GetUpdatedLineForLine(oldLine);
                    if (newLine != oldLine)
                    {
                        var newPoint = new CodeNavigationPoint(point.PointKind, new DocumentPosition(point.Position.DocumentFilePath, newLine, point.Position.CharIndex), point.Test, point.Component);
                        secondaryKeys.RemovedPoints.Add(point);
                        secondaryKeys.AddedPoints.Add(newPoint);
                    }
                }
                // New points are added only after all old ones are removed, so a point moved onto a
                // line another point vacates is not lost by a later removal.
                _navigationPoints.RemoveAll(secondaryKeys.RemovedPoints.ToHashSet());
                foreach (var newPoint in secondaryKeys.AddedPoints)
                    _navigationPoints.Add(newPoint);
            }
        }

        /// <summary>
        /// Removes each point one at a time and records it in the update. The array copy keeps the
        /// index from changing underneath the loop.
        /// </summary>
        private void removeTestFromIndexes(ModelTest removedTest, CodeNavigationIndexUpdate update)
        {
            foreach (var point in _navigationPoints.GetByKey((int) NavigationPointIndexes.Test, removedTest.TestName).ToArray())
            {
                _navigationPoints.Remove(point);
                update.RemovedPoints.Add(point);
            }
        }

        private void testLocationsRegistered(TestLocationsRegisteredEvent e)
        {
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                foreach (var test in e.TestsWithUpdatedLocation)
                    ensureTestDataIsUpToDateInIndexes(test, secondaryKeys);
            }
        }

        /// <summary>
        /// Walks the linked list of entry coverage points for the test in one component. Each point
        /// gives an entry location at character 0, plus a failing-entry location at the same spot
        /// if the test failed. These points carry the empty component name, so they are found
        /// through the test index rather than the component index.
        /// </summary>
        private void addEntryPointsToNavigation(List<CodeNavigationPoint> navigationPoints, ModelTest test, ComponentUniqueName component)
        {
            var model = ServiceLocator.Get<IModelDataStore>();
            var coverage = model.CoverageDatabase.GetEntryCoverageForTest(test, component);
            var entryPoint = coverage.FirstPoint;
            while (entryPoint != null)
            {
                var position = new DocumentPosition(entryPoint.CodeMember.FilePath, entryPoint.LineIndex, 0);
                navigationPoints.Add(new CodeNavigationPoint(CodeNavigationPointKind.TestEntryLocation, position, test.TestName, ComponentUniqueName.Empty));

                // HasRun is checked first, so ExecutionOutput is only read for tests that have
                // run.
                if (test.HasRun && test.ExecutionOutput.IsFail)
                    navigationPoints.Add(new CodeNavigationPoint(CodeNavigationPointKind.FailingTestEntryLocation, position, test.TestName, ComponentUniqueName.Empty));

                entryPoint = entryPoint.NextPointForSameTest;
            }
        }
        /// <summary>
        /// Fixture tests get no entry points, but they can still get failure points. Entry points
        /// come from every covered component. The test's own component is added when it is not
        /// among them, so a test with no coverage map still gets that component's entries.
        /// </summary>
        private IList<CodeNavigationPoint> getNavigationPointsForTest(ModelTest test)
        {
            var testHasFailed = test.HasRun && test.ExecutionOutput.IsFail;
            var navigationPoints = new List<CodeNavigationPoint>();
            if (!test.TestName.IsFixtureTest)
            {
                if(test.CoveredClassIdsByComponentUniqueName != null)
                    foreach (var component in test.CoveredClassIdsByComponentUniqueName.Keys)
                    {
                        addEntryPointsToNavigation(navigationPoints, test, component);
                    }

                if (test.CoveredClassIdsByComponentUniqueName == null || !test.CoveredClassIdsByComponentUniqueName.ContainsKey(test.ModelComponent.UniqueName))
                    addEntryPointsToNavigation(navigationPoints, test, test.ModelComponent.UniqueName);
            }

            // Failure points are collected only for failed tests that have a coverage map. One
            // point is added per exception coverage point in each covered component.
            if (testHasFailed && test.CoveredClassIdsByComponentUniqueName != null)
            {
                var model = ServiceLocator.Get<IModelDataStore>();
                foreach (var component in test.CoveredClassIdsByComponentUniqueName.Keys)
                {
                    for (var exceptionCodeCoveragePoint = model.CoverageDatabase.GetExceptionCoverageForTest(test, component).FirstPoint;
                        exceptionCodeCoveragePoint != null;
                        exceptionCodeCoveragePoint = exceptionCodeCoveragePoint.NextPointForSameTest)
                    {
                        navigationPoints.Add(new CodeNavigationPoint(CodeNavigationPointKind.TestFailurePoint, new DocumentPosition(exceptionCodeCoveragePoint.CodeMember.FilePath, exceptionCodeCoveragePoint.LineIndex, 0), test.TestName, ComponentUniqueName.Empty));
                    }
                }
            }

            return navigationPoints;
        }

        /// <summary>
        /// Reconciliation is keyed by test name, so only points stored under this test are compared
        /// and changed.
        /// </summary>
        private void ensureTestDataIsUpToDateInIndexes(ModelTest test, CodeNavigationIndexUpdate update)
        {
            var requiredNavigationPoints = getNavigationPointsForTest(test).ToHashSet();
            var existingNavigationPoints = _navigationPoints.GetByKey((int) NavigationPointIndexes.Test, test.TestName).ToHashSet();

            synchroniseNavigationPoints(existingNavigationPoints, requiredNavigationPoints, update);
        }

        /// <summary>
        /// Applies a two-way set difference between existing and required points. Because point
        /// equality is by id, an unchanged point is left in place. Example: existing {A, B} and
        /// required {B, C} remove A, add C and leave B. Removal runs before addition.
        /// </summary>
        private void synchroniseNavigationPoints(
            HashSet<CodeNavigationPoint> existingNavigationPoints, 
            HashSet<CodeNavigationPoint> requiredNavigationPoints,
            CodeNavigationIndexUpdate update)
        {
            var removedNavigationPoints = new HashSet<CodeNavigationPoint>();
            foreach (var existingNavigationPoint in existingNavigationPoints)
            {
                if (!requiredNavigationPoints.Contains(existingNavigationPoint))
                {
                    removedNavigationPoints.Add(existingNavigationPoint);
                    update.RemovedPoints.Add(existingNavigationPoint);
                }
            }
            _navigationPoints.RemoveAll(removedNavigationPoints);

            foreach (var requiredNavigationPoint in requiredNavigationPoints)
            {
                if (!existingNavigationPoints.Contains(requiredNavigationPoint))
                {
                    update.AddedPoints.Add(requiredNavigationPoint);
                    _navigationPoints.Add(requiredNavigationPoint);
                }
            }
        }

        private void componentRemoved(ComponentRemovedEvent e)
        {
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                removeNavigationPointsForComponent(e.Component.UniqueName, secondaryKeys);
            }
        }

        private IList<CodeNavigationPoint> getNavigationPointsForComponent(SnapshotComponent component)
        {
            var navigationPoints = new List<CodeNavigationPoint>();

            if (component.PrimaryBuildOutput != null)
            {
                foreach (var buildError in component.PrimaryBuildOutput.BuildErrors)
                {
                    var position = new DocumentPosition(buildError.FilePath, buildError.LineNumber - 1, buildError.ColumnNumber - 1);
                    navigationPoints.Add(new CodeNavigationPoint(CodeNavigationPointKind.BuildFailure, position, null, component.UniqueName));
                }
            }

            return navigationPoints.Distinct().ToArray();
        }

        /// <summary>
        /// Replaces the component's build-failure points with those from its latest build output. A
        /// component with no build output loses all points stored under its name.
        /// </summary>
        private void primaryBuildCompleted(PrimaryBuildCompletedEvent e)
        {
            using (var secondaryKeys = new CodeNavigationIndexUpdate())
            {
                var requiredNavigationPoints = getNavigationPointsForComponent(e.Component).ToHashSet();
                var existingNavigationPoints = _navigationPoints.GetByKey((int) NavigationPointIndexes.Component, e.Component.UniqueName).ToHashSet();

                synchroniseNavigationPoints(existingNavigationPoints, requiredNavigationPoints, secondaryKeys);
            }
        }

        /// <summary>
        /// Reconciling against an empty required set removes every point stored under the
        /// component's name. Test-derived points carry the empty component name, so they are left
        /// alone unless that empty name is the one given.
        /// </summary>
        private void removeNavigationPointsForComponent(ComponentUniqueName componentName, CodeNavigationIndexUpdate update)
        {
            var existingNavigationPoints = _navigationPoints.GetByKey((int) NavigationPointIndexes.Component, componentName).ToHashSet();
            synchroniseNavigationPoints(existingNavigationPoints, new HashSet<CodeNavigationPoint>(), update);
        }
    }
}
