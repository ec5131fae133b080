/*
 * Keeps the client's model of components and tests in step with routed events from the build,
 * analysis and test-execution pipeline. The constructor subscribes one handler per event type.
 * AllProjectsAdded builds the model from persisted data plus the current snapshot and sets the
 * flag that gates ComponentsAdded and SystemDisabled; SystemDisabled saves the model and clears
 * it. Completed builds and analyses pass discovered tests to registerTests, which adds new tests,
 * updates discovery data and locations, and removes stale tests. Execution events add and remove
 * executing tasks and apply results, filtered by snapshot version and the churn-mode filter. Most
 * changes run inside a ModelDataUpdate using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.TestPipeline;
using nCrunch.Compiler;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using static nCrunch.TestExecution.Warnings;

namespace nCrunch.Client.Model
{
    public class ClientModelSynchroniser
    {
        private readonly IModelDataStore _modelDataStore;
        /// <summary>
        /// Holds the state of components taken out of the model by ComponentRemoved, so
        /// ComponentsAdded can restore it when the same unique name comes back.
        /// </summary>
        private readonly ExtractedComponentContainer _extractedComponentContainer = new ExtractedComponentContainer();
        /// <summary>
        /// Set by AllProjectsAdded and cleared by SystemDisabled. While it is false,
        /// ComponentsAdded ignores its events and SystemDisabled does nothing, so a model is saved
        /// at most once per AllProjectsAdded.
        /// </summary>
        private bool _snapshotAdded;
        private ChurnModeSynchronisationFilter _churnModeSynchronisationFilter;
        /// <summary>
        /// Five seconds. A passing fixture result at or above this time can mark every test in the
        /// fixture as having a slow fixture setup (see applyTestResult).
        /// </summary>
        private readonly TimeSpan _possibleSlowRunningFixtureThreshold = new TimeSpan(0, 0, 0, 5);

        /// <summary>
        /// Public prefix for every debug line written by logTestStatus.
        /// </summary>
        public const string TestResultRegistrationMessage = "Registered status of test";

        public ClientModelSynchroniser()
        {
            // Primary build and analysis events go to the same handlers as plain build events,
            // which implies the handler parameter types are base types of the primary events.
            // BuildCompletedForComponent tells them apart with type checks.
            EventRouter.SubscribeTo<ComponentsAddedEvent>(ComponentsAdded);
            EventRouter.SubscribeTo<ComponentRemovedEvent>(ComponentRemoved);
            EventRouter.SubscribeTo<PrimaryBuildStartedEvent>(BuildStartedForComponent);
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(BuildCompletedForComponent);
            EventRouter.SubscribeTo<BuildStartedEvent>(BuildStartedForComponent);
            EventRouter.SubscribeTo<BuildCompletedEvent>(BuildCompletedForComponent);
            EventRouter.SubscribeTo<PrimaryAnalysisStartedEvent>(AnalysisStartedForComponent);
            EventRouter.SubscribeTo<PrimaryAnalysisCompletedEvent>(AnalysisCompletedForComponent);
            EventRouter.SubscribeTo<TestExecutionStartedEvent>(TestExecutionStartedForComponent);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(TestExecutionCompletedForComponent);
            EventRouter.SubscribeTo<TestExecutionAbortedEvent>(TestExecutionAbortedForComponent);
            EventRouter.SubscribeTo<TestTaskKilledEvent>(TestTaskKilled);
            EventRouter.SubscribeTo<AnalysisAbortedEvent>(AnalysisAbortedForComponent);
            EventRouter.SubscribeTo<PendingTestsClearedEvent>(PendingTestsCleared);
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(AllProjectsAdded);
            EventRouter.SubscribeTo<SystemDisabledEvent>(SystemDisabled);

            // The store and the churn filter are resolved once and shared by all handlers.
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            _churnModeSynchronisationFilter = ServiceLocator.Get<ChurnModeSynchronisationFilter>();
        }

        /// <summary>
        /// Adds components that arrive after the initial snapshot, so it only acts once
        /// AllProjectsAdded has run. Each component is rebuilt from state kept by ComponentRemoved
        /// when such state exists, or else created fresh and aligned with the snapshot.
        /// </summary>
        private void ComponentsAdded(ComponentsAddedEvent e)
        {
            if (!_snapshotAdded)
                return;

            using (new ModelDataUpdate())
            {
                var alignmentAction = new ClientModelAlignmentAction();

                foreach (var snapshotComponent in e.Components)
                {
                    // A component that is already in the model breaks the add path, so it is
                    // treated as an error rather than merged.
                    if (_modelDataStore.GetModelComponent(snapshotComponent.UniqueName) != null)
                        throw new Exception("Component " + snapshotComponent.DteName + " has just been synchronised but already exists in the model");

                    var retainedComponent = _extractedComponentContainer.FetchRetainedState(snapshotComponent.UniqueName);
                    if (retainedComponent != null)
                    {
                        Logger.LogLine("Restoring retained state of component: " + snapshotComponent.UniqueName);
                        retainedComponent.RestoreToModel(_modelDataStore, alignmentAction, snapshotComponent);
                    }
                    else
                    {
                        Logger.LogLine("No retained state exists for component: " + snapshotComponent.UniqueName);
                        var newComponent = new ModelComponent {UniqueName = snapshotComponent.UniqueName};
                        alignmentAction.AlignModelComponentWithSnapshotComponent(newComponent, snapshotComponent, _modelDataStore.CoverageDatabase);
                        _modelDataStore.AddComponent(newComponent);
                    }
                }

                // Every test in the store is realigned, not only those of the new components,
                // because the new components may change how existing tests align.
                foreach (var test in _modelDataStore.AllTests)
                    alignmentAction.AlignModelTest(test);
            }
        }

        /// <summary>
        /// Resetting the flag first makes a repeated disable a no-op. Only tests not flagged as
        /// removed are persisted, together with the coverage database and snapshot id. The store is
        /// cleared only after SaveData has been called.
        /// </summary>
        private void SystemDisabled(SystemDisabledEvent e)
        {
            if (_snapshotAdded)
            {
                _snapshotAdded = false;
                var modelData = new PersistentModelData(_modelDataStore.GetAllComponents().ToArray(), _modelDataStore.AllTests.Where(t => !t.IsRemoved).ToArray(), _modelDataStore.CoverageDatabase, _modelDataStore.SnapshotPersistentId);
                ServiceLocator.Get<IClientModelPersister>().SaveData(modelData, 200);
                _modelDataStore.Clear();
            }
        }

        /// <summary>
        /// Builds the model when all projects are loaded. Each snapshot component is matched by
        /// unique name to a persisted component and aligned. Persisted tests are kept only if their
        /// component was aligned. Ignored tests are reflagged after the update block ends, and then
        /// coverage and alignment events are published.
        /// </summary>
        private void AllProjectsAdded(AllProjectsAddedEvent e)
        {
            _snapshotAdded = true;

            // We may have probed for a saved version of the model data on the client. Since we've been asked
            // to create a model, we need to fall back to an empty model if we didn't.
            var persistentModelData = ServiceLocator.Get<IClientModelPersister>().ModelData ?? new PersistentModelData(new ModelComponent[0], new ModelTest[0], new CoverageDatabase(), Guid.NewGuid());

            // ToDictionary throws if two persisted components share a unique name, so persisted
            // data must hold distinct names.
            var previousModelData = persistentModelData.Components.ToDictionary(c => c.UniqueName);
            IgnoredTestIdentifier ignoredTestIdentifier;

            using (new ModelDataUpdate())
            {
                var alignedModelComponents = new HashSet<ModelComponent>();
                var alignmentAction = new ClientModelAlignmentAction();

                foreach (var snapshotComponent in ServiceLocator.Get<ISnapshot>().SnapshotComponents)
                {
                    var modelComponent = previousModelData.TryGet(snapshotComponent.UniqueName);
                    // The returned component replaces the looked-up one. The lookup yields nothing
                    // when the persisted data had no match for this snapshot component.
                    modelComponent = alignmentAction.AlignModelComponentWithSnapshotComponent(modelComponent, snapshotComponent, persistentModelData.CoverageDatabase);

                    _modelDataStore.AddComponent(modelComponent);
                    alignedModelComponents.Add(modelComponent);
                }

                foreach (var test in persistentModelData.Tests)
                {
                    // A test survives only if its ModelComponent is one of the components just
                    // aligned. Tests whose component left the solution are purged from the
                    // coverage database and from every aligned component's reverse coverage index.
                    if (alignedModelComponents.Contains(test.ModelComponent))
                    {
                        alignmentAction.AlignModelTest(test);
                        _modelDataStore.AddTest(test);
                    }
                    else
                    {
                        persistentModelData.CoverageDatabase.RemoveTestFromDatabase(test);

                        foreach (var modelComponent in alignedModelComponents)
                            modelComponent.RemoveTestFromReverseCoverageIndex(test);
                    }
                }

                // The coverage database is installed only after stale tests have been purged from
                // it.
                _modelDataStore.CoverageDatabase = persistentModelData.CoverageDatabase;
                _modelDataStore.SnapshotPersistentId = persistentModelData.SnapshotPersistentId;
            }

            // This runs after the ModelDataUpdate block has closed, so reflagging sees the
            // complete model.
            ignoredTestIdentifier = new IgnoredTestIdentifier();

            foreach (var component in _modelDataStore.GetAllComponents())
                ignoredTestIdentifier.ReflagIgnoredTestsForComponent(component.SnapshotComponent);

            EventRouter.Publish(new CodeCoverageNeedsUpdatingEvent());
            EventRouter.Publish(new ClientModelAlignedEvent());
        }

        /// <summary>
        /// Clears the prioritised flag unconditionally with ForceClear on every test of the listed
        /// components. By contrast, applyTestResult only clears it through a versioned TryClear.
        /// </summary>
        private void PendingTestsCleared(PendingTestsClearedEvent e)
        {
            using (new ModelDataUpdate())
            {
                foreach (var component in e.Components)
                {
                    foreach (var test in _modelDataStore.GetAllTestsForComponent(component))
                    {
                        if (test.IsPrioritised.Value)
                            test.IsPrioritised.ForceClear();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the model component by unique name and, when one is found, repoints it at the
        /// event's snapshot component instance, so later reads of SnapshotComponent see the latest
        /// data. It returns null for unknown components, and every caller then ignores the event.
        /// </summary>
        private ModelComponent getModelComponent(SnapshotComponent snapshotComponent)
        {
            var component = _modelDataStore.GetModelComponent(snapshotComponent.UniqueName);
            if (component == null)
                return null;

            component.SnapshotComponent = snapshotComponent;
            return component;
        }

        /// <summary>
        /// Extracts the component's model state into the container, so that a later ComponentsAdded
        /// with the same unique name restores it instead of starting empty.
        /// </summary>
        public void ComponentRemoved(ComponentRemovedEvent routedEvent)
        {
            using (new ModelDataUpdate())
            {
                var modelComponent = _modelDataStore.GetModelComponent(routedEvent.Component.UniqueName);
                if (modelComponent != null)
                {
                    var extractedComponent = ExtractedModelComponent.ExtractFromModel(_modelDataStore, modelComponent);
                    _extractedComponentContainer.StoreExtractedComponent(extractedComponent);
                }
            }
        }

        /// <summary>
        /// Lookup and early return happen outside the update block, so an unknown component opens
        /// no ModelDataUpdate.
        /// </summary>
        public void BuildStartedForComponent(BuildStartedEvent routedEvent)
        {
            var modelComponent = getModelComponent(routedEvent.Component);
            if (modelComponent == null)
                return;

            using (new ModelDataUpdate())
            {
                modelComponent.State.UpdateStateFromBuildStarted(routedEvent);
                ModelDataUpdate.RegisterComponentUpdated(modelComponent);
            }
        }

        /// <summary>
        /// Primary build results always apply. Other builds apply only if their output is not older
        /// than the component's state. Example: with a state version of 7, a non-primary build of
        /// version 6 is ignored, while 7 or 8 is applied.
        /// </summary>
        public void BuildCompletedForComponent(BuildCompletedEvent routedEvent)
        {
            using (new ModelDataUpdate())
            {
                var modelComponent = getModelComponent(routedEvent.Component);
                // Returning here leaves both the using block and the method, so no primary-results
                // event is published for unknown components.
                if (modelComponent == null)
                    return;

                var buildCompletedForLatestVersion = routedEvent is PrimaryBuildCompletedEvent || routedEvent.BuildOutput.SnapshotVersion >= modelComponent.State.SnapshotVersion;
                if (!buildCompletedForLatestVersion)
                    return;

                modelComponent.State.UpdateStateFromBuildCompleted(routedEvent);

                // Only a successful primary build registers tests, and only for the frameworks
                // that need static analysis. Dynamic-analysis frameworks are handled in
                // AnalysisCompletedForComponent.
                if (routedEvent.WasSuccessful && routedEvent is PrimaryBuildCompletedEvent)
                {
                    modelComponent.PreviouslyBuiltSuccessfully = true;
                    registerTests(routedEvent.ComponentIdsInBuildEnvironment, routedEvent.Component, routedEvent.Component.PrimaryBuildOutput.DiscoveredTests, routedEvent.Component.TestFrameworkSelection.FrameworksRequiringStaticAnalysis);

                    // The old class/method data travels with the event so that listeners can
                    // compare it with the new data.
                    var previousClassMethodData = modelComponent.ClassMethodData;
                    modelComponent.ClassMethodData = routedEvent.BuildOutput.ClassMethodData;
                    EventRouter.Publish(new ComponentClassMethodDataUpdatedEvent(modelComponent, previousClassMethodData, routedEvent.BuildOutput.SnapshotVersion, routedEvent.PerfTracker.RootActivity.Start));
                }

                // A non-null report becomes a warning on the snapshot component. A null report
                // adds nothing.
                var inconsistentOutputReport = modelComponent.State.GetCompilerOutputInconsistencyReport();
                if (inconsistentOutputReport != null)
                    modelComponent.SnapshotComponent.AddWarning(InconsistentCompilerResultsOverGrid.Id, inconsistentOutputReport);

                ModelDataUpdate.RegisterComponentUpdated(modelComponent);
            }

            // Published after the update block has closed, for primary builds whether or not they
            // succeeded. It is skipped when the handler returned early.
            if (routedEvent is PrimaryBuildCompletedEvent)
                EventRouter.Publish(new ClientModelPrimaryBuildResultsSynchronisedEvent(routedEvent.Component, routedEvent.WasSuccessful));
        }

        /// <summary>
        /// Works the same way as BuildStartedForComponent, but updates the analysis state.
        /// </summary>
        public void AnalysisStartedForComponent(PrimaryAnalysisStartedEvent routedEvent)
        {
            var modelComponent = getModelComponent(routedEvent.Component);
            if (modelComponent == null)
                return;

            using (new ModelDataUpdate())
            {
                modelComponent.State.UpdateStateFromAnalysisStarted(routedEvent);
                ModelDataUpdate.RegisterComponentUpdated(modelComponent);
            }
        }

        /// <summary>
        /// Clears the analysis-in-progress state through the component state. The event carries no
        /// data beyond the component.
        /// </summary>
        public void AnalysisAbortedForComponent(AnalysisAbortedEvent routedEvent)
        {
            var modelComponent = getModelComponent(routedEvent.Component);
            if (modelComponent == null)
                return;

            using (new ModelDataUpdate())
            {
                modelComponent.State.UpdateStateFromAnalysisAborted();
                ModelDataUpdate.RegisterComponentUpdated(modelComponent);
            }
        }

        /// <summary>
        /// A successful primary analysis registers tests for the frameworks that need dynamic
        /// analysis. Stale-test removal for those frameworks happens inside registerTests even when
        /// no tests were found.
        /// </summary>
        public void AnalysisCompletedForComponent(PrimaryAnalysisCompletedEvent routedEvent)
        {
            using (new ModelDataUpdate())
            {
                var modelComponent = getModelComponent(routedEvent.Component);
                if (modelComponent == null)
                    return;

                modelComponent.State.UpdateStateFromAnalysisCompleted(routedEvent);

                if (routedEvent.AnalysisSuccessful)
                    registerTests(routedEvent.ComponentIdsInAnalysisEnvironment, routedEvent.Component, routedEvent.Component.PrimaryAnalysisOutput.DiscoveredTests, routedEvent.Component.TestFrameworkSelection.FrameworksRequiringDynamicAnalysis);

                ModelDataUpdate.RegisterComponentUpdated(modelComponent);
            }
        }

        /// <summary>
        /// Stale tests for this pass's frameworks are removed before anything else, even if nothing
        /// was discovered. Registration then needs every component in the environment to be in the
        /// model with a primary build output; otherwise it stops without publishing. New tests are
        /// added, existing ones get fresh discovery data and locations, and events report what
        /// changed.
        /// </summary>
        private void registerTests(IList<ComponentUniqueName> componentIdsInEnvironment, SnapshotComponent component, IList<DiscoveredTest> tests, TestFrameworkDescription[] applicableFrameworks)
        {
            removeStaleTestsForComponent(component, applicableFrameworks);
            if (tests.Count == 0)
                return;

            var modelComponents = componentIdsInEnvironment.Select(c => _modelDataStore.GetModelComponent(c)).ToArray();
            if (modelComponents.Any(c => c == null || c.SnapshotComponent == null || c.SnapshotComponent.PrimaryBuildOutput == null))
                return;

            var testLocator = new TestLocator(modelComponents);
            var firstDiscovery = false;
            var dataChanged = new List<ModelTest>();
            var locationChanged = new List<ModelTest>();
            var updatedTests = new List<ModelTest>(tests.Count);

            // OrderByDescending on a bool puts fixture tests (true) first, so a fixture is already
            // stored when addNewTest reads the fixture's pin state for its child tests.
            foreach (var discoveredTest in tests.OrderByDescending(t => t.TestName.IsFixtureTest))
            {
                var modelTest = _modelDataStore.GetTest(discoveredTest.TestName);

                if (modelTest == null)
                {
                    firstDiscovery = true;
                    modelTest = addNewTest(component, discoveredTest);
                }
                else
                {
                    // A test with no discovery data counts as a critical change. Any change
                    // replaces the data, but only critical changes are collected into dataChanged.
                    var discoveryCompareResult = modelTest.DiscoveryData != null ? modelTest.DiscoveryData.CompareTo(discoveredTest.DiscoveryData) : TestDiscoveryData.DiscoveryDataComparisonResult.DataChangedCritically;
                    if (discoveryCompareResult != TestDiscoveryData.DiscoveryDataComparisonResult.NoChanges)
                        modelTest.DiscoveryData = discoveredTest.DiscoveryData;

                    if (discoveryCompareResult == TestDiscoveryData.DiscoveryDataComparisonResult.DataChangedCritically)
                        dataChanged.Add(modelTest);
                }

                // The location is resolved against every component in the environment, and only
                // real changes go into locationChanged.
                var testLocation = testLocator.GetTestLocation(component, discoveredTest);
                if (modelTest.EntryLocation != testLocation)
                {
                    modelTest.EntryLocation = testLocation;
                    locationChanged.Add(modelTest);
                }

                // Every discovered test is reattached to the current snapshot component, whether
                // it is new or already existed.
                modelTest.SnapshotComponent = component;
                updatedTests.Add(modelTest);
            }

            // Ignored tests are reflagged only when at least one test was new in this batch.
            if (firstDiscovery)
            {
                var ignoredTestIdentifier = new IgnoredTestIdentifier();
                ignoredTestIdentifier.ReflagIgnoredTestsForComponent(component);
            }

            if (dataChanged.Count > 0)
                EventRouter.Publish(new TestCriticalDiscoveryDataUpdatedEvent(dataChanged));

            // Always published once registration gets this far: updatedTests lists every
            // discovered test and locationChanged only the moved ones.
            EventRouter.Publish(new TestLocationsRegisteredEvent(updatedTests, locationChanged, componentIdsInEnvironment));
        }

        /// <summary>
        /// Creates and stores a test, then pins it if the auto-pin setting is on or its fixture is
        /// pinned. The fixture lookup relies on registerTests storing fixtures before their child
        /// tests.
        /// </summary>
        private ModelTest addNewTest(SnapshotComponent component, DiscoveredTest discoveredTest)
        {
            var modelTest = new ModelTest(discoveredTest.TestName, _modelDataStore.GetModelComponent(component.UniqueName), discoveredTest.DiscoveryData);
            modelTest.IsOutOfDate.Set(0);

            _modelDataStore.AddTest(modelTest);

            if ((ServiceLocator.Get<ClientSettings>().AutoPinNewTests.Get() || _modelDataStore.GetTest(modelTest.TestName.TestFixtureName).IsPinned))
                modelTest.IsPinned = true;

            return modelTest;
        }

        /// <summary>
        /// A candidate stale test belongs to this component and uses either a framework handled by
        /// this pass or a framework no longer enabled for the component. Tests whose IDs the
        /// component still knows are then excluded. Example: with frameworks A (static) and B
        /// (dynamic) enabled, a build pass with [A] looks at A's tests and at tests of any
        /// framework outside [A, B], and leaves B's tests to the analysis pass.
        /// </summary>
        private void removeStaleTestsForComponent(SnapshotComponent component, TestFrameworkDescription[] applicableTestFrameworks)
        {
            var applicableFrameworkNames = applicableTestFrameworks.Select(t => t.FrameworkName).ToArray();
            var allEnabledFrameworkNames = component.TestFrameworkSelection.AllApplicableFrameworks.Select(f => f.FrameworkName).ToArray();

            var staleTests = _modelDataStore.AllTests
                .Where(x => x.SnapshotComponent.IsSameComponentAs(component) && (applicableFrameworkNames.Contains(x.DiscoveryData.TestFrameworkName) || !allEnabledFrameworkNames.Contains(x.DiscoveryData.TestFrameworkName)))
                .Except(component.GetAllKnownTestIds().Select(t => _modelDataStore.GetTest(t)).WhereNotNull())
                .ToArray();

            // The event is raised only when something was removed, and it carries all of the
            // removed tests at once.
            if (staleTests.Length > 0)
            {
                foreach (var test in staleTests)
                    removeTest(test);

                EventRouter.Publish(new StaleTestsRemovedEvent(staleTests));
            }
        }

        /// <summary>
        /// A test that has run has its trace output cleared, is removed from the store, and is
        /// dropped from the TestsUsingThisMember list of each content member it touched. If it was
        /// the lone failure in a failing fixture, the fixture is forced to passing.
        /// </summary>
        private void removeTest(ModelTest modelTest)
        {
            Logger.LogLine("Removing stale test: " + modelTest);

            if (modelTest.ExecutionOutput != null)
            {
                modelTest.ExecutionOutput.TraceOutput.Clear();
                _modelDataStore.RemoveTest(modelTest.TestName);

                if (modelTest.ContentMembersAccessedDuringExecution != null)
                {
                    foreach (var member in modelTest.ContentMembersAccessedDuringExecution)
                        member.TestsUsingThisMember.Remove(modelTest);
                }

                if (testIsSingleFailureInOtherwisePassingFixture(modelTest))
                {
                    var possiblyBrokenFixture = _modelDataStore.GetTest(modelTest.TestName.TestFixtureName);
                    // A single failure within a fixture of otherwise passing tests is likely a bug in the static analysis.
                    // We'll reset it's state to pass to avoid user confusion.
                    possiblyBrokenFixture.ExecutionOutput.ForcePassingStatus();
                }
            }
            else
                _modelDataStore.RemoveTest(modelTest.TestName);
        }

        /// <summary>
        /// True only if the test failed, its fixture exists and has run and failed, and no test
        /// returned for the fixture has run and failed. Example: fixture failed, removed test
        /// failed, two remaining tests passed, so the result is true.
        /// </summary>
        private bool testIsSingleFailureInOtherwisePassingFixture(ModelTest modelTest)
        {
            if (!modelTest.ExecutionOutput.IsFail)
                return false;

            var fixture = _modelDataStore.GetTest(modelTest.TestName.TestFixtureName);
            if (fixture == null || !fixture.HasRun || !fixture.ExecutionOutput.IsFail)
                return false;

            var fixtureTests = _modelDataStore.GetAllTestsForFixture(fixture.TestName);
            
            return !fixtureTests.Any(t => t.HasRun && t.ExecutionOutput.IsFail);
        }

        /// <summary>
        /// Each named test, and once each distinct fixture of those tests, gets an executing-task
        /// entry with the task id and snapshot version, and the grid node is recorded. Fixture
        /// names must not appear in the event's list; if one does, this throws.
        /// </summary>
        public void TestExecutionStartedForComponent(TestExecutionStartedEvent routedEvent)
        {
            using (new ModelDataUpdate())
            {
                // Returning inside the using block still disposes the ModelDataUpdate.
                if (_modelDataStore.AllTests.Count == 0)
                    return;

                foreach (var testName in routedEvent.Tests)
                {
                    if (testName.IsFixtureTest)
                        throw new ApplicationException("Fixture tests should not be reported in TestExecutionStartedEvent");

                    var modelTest = _modelDataStore.GetTest(testName);
                    if (modelTest != null)
                    {
                        modelTest.AddExecutingTask(new ExecutingTask(routedEvent.TaskId, routedEvent.SnapshotVersion));
                        modelTest.GridNode = routedEvent.GridNode;
                        logTestStatus(modelTest);
                    }
                }

                // Distinct gives a fixture a single entry per event, however many of its tests are
                // running.
                foreach (var fixtureName in routedEvent.Tests.Select(t => t.TestFixtureName).Distinct())
                {
                    var fixtureTest = _modelDataStore.GetTest(fixtureName);
                    if (fixtureTest != null)
                    {
                        fixtureTest.AddExecutingTask(new ExecutingTask(routedEvent.TaskId, routedEvent.SnapshotVersion));
                        fixtureTest.GridNode = routedEvent.GridNode;
                    }
                }
            }
        }

        /// <summary>
        /// The executing task is removed before IsNoLongerInUse is checked, so tests of a retired
        /// component stop showing as running even though their results are not applied.
        /// </summary>
        public void TestExecutionCompletedForComponent(TestExecutionCompletedEvent e)
        {
            if (_modelDataStore.AllTests.Count == 0)
                return;

            using (new ModelDataUpdate())
            {
                removeExecutingTaskFromTests(e);

                if (e.Component.IsNoLongerInUse)
                    return;

                applyTestResults(e);
            }
        }

        private void removeExecutingTaskFromTests(TestExecutionCompletedEvent e)
        {
            foreach (var executedTest in e.Tests)
            {
                var modelTest = _modelDataStore.GetTest(executedTest.TestName);
                if (modelTest == null)
                    continue;

                modelTest.RemoveExecutingTask(e.TaskId);
            }
        }
        
        /// <summary>
        /// OrderBy on a bool puts non-fixture tests (false) first, so when a fixture's result is
        /// built, its children's outputs from this run are already stored and feed into
        /// testsToConsider. Ignored results are skipped but still logged.
        /// </summary>
        private void applyTestResults(TestExecutionCompletedEvent routedEvent)
        {
            foreach (var executedTest in routedEvent.Tests.OrderBy(t => t.TestName.IsFixtureTest))
            {
                var test = _modelDataStore.GetTest(executedTest.TestName);
                if (test == null)
                    continue;

                executedTest.PerfTracker.TrackActivity("Register result data for test '" + executedTest.LongDisplayName + "' with engine", () =>
                {
                    if (executedTest.Result != ExecutedTest.ExecutionResult.Ignored)
                        applyTestResult(routedEvent, test, executedTest);

                    logTestStatus(test);
                });
            }
        }

        /// <summary>
        /// For a fixture, the outputs of its non-ignored tests that have results are passed in when
        /// the new output is built. Out-of-version results, and results the churn filter rejects,
        /// are discarded. The versioned flag clearing below runs either way.
        /// </summary>
        private void applyTestResult(TestExecutionCompletedEvent routedEvent, ModelTest test, ExecutedTest executedTest)
        {
            var allTestsInFixture = test.TestName.IsFixtureTest ? _modelDataStore.GetAllTestsForFixture(test.TestName) : null;

            var previousExecutionOutput = test.ExecutionOutput;
            var testsToConsider = allTestsInFixture != null ? allTestsInFixture.Where(t => t.ExecutionOutput != null && !t.IsIgnored).Select(t => t.ExecutionOutput).ToArray() : null;
            var resultsOutput = new TestExecutionOutput(executedTest, previousExecutionOutput, testsToConsider, routedEvent.RdiStructures, routedEvent.WorkspacePath, routedEvent.SnapshotVersion, routedEvent.ExecutedOnNode, executedTest.PerfTracker);

            if (!resultsOutput.IsOutOfVersion)
            {
                var isOutOfDate = _churnModeSynchronisationFilter.WouldReplaceCurrentChurnModeFailureResult(test, resultsOutput.SnapshotVersion, executedTest);
                
                if (!isOutOfDate)
                {
                    resultsOutput.Initialise(executedTest, previousExecutionOutput);

                    test.ExecutionOutput = resultsOutput;
                    updateContentMembersAccessed(test, executedTest.ForegroundFilesAccessed);

                    if (allTestsInFixture != null)
                    {
                        // Note: This works well when multiple tests in the fixture unit-tested but is not
                        // particuarly reliable when there are single tests in a fixture and the
                        // FixtureSetup is slow.. 
                        var possibleSlowRunningFixture = resultsOutput.ExecutionTime >= _possibleSlowRunningFixtureThreshold && executedTest.Result == ExecutedTest.ExecutionResult.Passed &&
                            allTestsInFixture.Where(t => t.HasRun).Sum(t => t.ExecutionOutput.ExpectedNextExecutionTime.Ticks) < resultsOutput.ExecutionTime.Ticks;

                        foreach (var testInFixture in allTestsInFixture)
                            testInFixture.HasSlowFixtureSetup = possibleSlowRunningFixture;
                    }

                    EventRouter.Publish(new TestResultsRegisteredEvent(test.TestName));
                }
            }

            // TryClear receives the event's snapshot version and runs even when the result was
            // discarded. HasPassedBefore never goes back to false, and it is computed from the new
            // output even if that output was not kept.
            test.IsOutOfDate.TryClear(routedEvent.SnapshotVersion);
            test.IsPrioritised.TryClear(routedEvent.SnapshotVersion);
            test.HasPassedBefore = test.HasPassedBefore || resultsOutput.IsPass;
        }

        /// <summary>
        /// A null file list is treated as empty. Each file maps to its content members, which are
        /// sorted by Id before merging. MergeInto gets callbacks that add the test to, or remove it
        /// from, a member's TestsUsingThisMember, so that reverse index tracks the test's own list.
        /// </summary>
        private void updateContentMembersAccessed(ModelTest test, List<FilePath> foregroundFilesAccessed)
        {
            var filesAccessedFromSnapshot = (foregroundFilesAccessed ?? new List<FilePath>()).SelectMany(f => _modelDataStore.GetContentMembersByFilePath(f)).OrderBy(m => m.Id).ToArray();

            if (test.ContentMembersAccessedDuringExecution == null)
                test.ContentMembersAccessedDuringExecution = new List<ModelContentMember>();

            filesAccessedFromSnapshot.MergeInto(
                test.ContentMembersAccessedDuringExecution,
                m => m.TestsUsingThisMember.Add(test),
                m => m.TestsUsingThisMember.Remove(test));
        }

        public void TestExecutionAbortedForComponent(TestExecutionAbortedEvent routedEvent)
        {
            using (new ModelDataUpdate())
            {
                // The aborted names are combined with the fixtures of the non-fixture names, and
                // duplicates are removed. This also clears the fixture entries added in
                // TestExecutionStartedForComponent.
                foreach (var testName in routedEvent.TestsAborted.Concat(routedEvent.TestsAborted.Where(t => !t.IsFixtureTest).Select(t => t.TestFixtureName)).Distinct())
                {
                    var test = _modelDataStore.GetTest(testName);
                    if (test == null)
                        continue;

                    test.RemoveExecutingTask(routedEvent.TaskId);
                    logTestStatus(test);
                }
            }
        }

        /// <summary>
        /// The prioritised flag is force-cleared whatever the version. Executing-task entries are
        /// left as they are here.
        /// </summary>
        public void TestTaskKilled(TestTaskKilledEvent e)
        {
            using (new ModelDataUpdate())
            {
                foreach (var toBeKilledTestName in e.AffectedTests)
                {
                    var test = _modelDataStore.GetTest(toBeKilledTestName);
                    if (test == null)
                        continue;

                    test.IsPrioritised.ForceClear();
                    logTestStatus(test);
                }
            }
        }

        /// <summary>
        /// Debug-level line, prefixed with TestResultRegistrationMessage, showing the test name and
        /// the test's string form.
        /// </summary>
        private static void logTestStatus(ModelTest test)
        {
            Logger.LogLine(LogVerbosity.Debug, "{0} '{1}' as '{2}'", TestResultRegistrationMessage, test.TestName, test);
        }
    }
}
