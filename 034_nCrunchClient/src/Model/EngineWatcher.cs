/*
 * Keeps the UI-side test and component store in step with engine events. The constructor
 * subscribes handlers to the event router, and each handler looks up UI components and tests in
 * the shared store by unique name or test name. Component lifecycle events add or drop components,
 * and the coverage of a component removed without clearing state is cached so it can be restored
 * when a component with that name is added again. Build and analysis completions register
 * discovered tests and purge stale ones. Execution events update per-test flags, executing tasks
 * and outputs, and most handlers run their changes inside a UIDataUpdate scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Processing;
using nCrunch.Client.TestPipeline;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;
using nCrunch.Client.EngineModes;

namespace nCrunch.Client.Model
{
	public class EngineWatcher
	{
		public const string TestResultRegistrationMessage = "Registered status of test";

		/// <summary>
		/// Holds coverage extracted from components removed without clearing state, keyed by unique
		/// name, until a component of that name is added again.
		/// </summary>
		private readonly IDictionary<ComponentUniqueName, StreamableComponentCoverage> removedComponentCache = new Dictionary<ComponentUniqueName, StreamableComponentCoverage>();
		private readonly IUIDataStore dataStore;

		/// <summary>
		/// Non-primary and primary build events share the same handlers, and only the completion
		/// handler tells them apart by type.
		/// </summary>
		public EngineWatcher()
		{
			EventRouter.SubscribeTo<ComponentMemberUpdatedEvent>(ComponentMemberUpdated);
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
			EventRouter.SubscribeTo<TestsQueuedEvent>(TestsQueuedForComponent);

			// Clears the prioritised flag on every test of each listed component, skipping tests
			// whose flag is not set.
			EventRouter.SubscribeTo<PendingTestsClearedEvent>(
				e =>
				{
					using (var updates = new UIDataUpdate(dataStore))
					{
						foreach (var snapshotComponent in e.Components)
						{
							foreach (var test in dataStore.GetAllTestsForComponent(snapshotComponent))
							{
								if (test.IsPrioritised.Value)
									test.IsPrioritised.ForceClear();
							}
						}
					}
				});

			dataStore = ServiceLocator.Get<IUIDataStore>();
		}

		/// <summary>
		/// Returns null for a component the store does not know; otherwise it refreshes the stored
		/// component's SnapshotComponent to the event's instance before returning it.
		/// </summary>
		private UIComponent UiComponentFromSnapshotComponent(SnapshotComponent e)
		{
			var component = dataStore.GetComponent(e.UniqueName);
			if (component == null)
				return null;
			component.SnapshotComponent = e;
			return component;
		}

		/// <summary>
		/// Prioritised tests are stamped with the current snapshot version, and all other queued
		/// tests have the flag force-cleared.
		/// </summary>
		public void TestsQueuedForComponent(TestsQueuedEvent e)
		{
			using (new UIDataUpdate(dataStore))
			{
				foreach (var queuedTest in e.Tests)
				{
					if (queuedTest.PendingTest.IsPrioritised)
						queuedTest.UITest.IsPrioritised.Set(ServiceLocator.Get<ISnapshot>().Version);
					else
						queuedTest.UITest.IsPrioritised.ForceClear();
				}
			}
		}

		/// <summary>
		/// Marks every non-ignored test in the changed component's flattened upward dependencies as
		/// out of date, then marks the member's covering tests as impacted and
		/// impaction-unexecuted. If the store has no such member, the covering list is empty and
		/// only the out-of-date marking happens.
		/// </summary>
		public void ComponentMemberUpdated(ComponentMemberUpdatedEvent routedEvent)
		{
			var singularUpstreamHash = GetUpstreamComponents(routedEvent.Component).Select(_ => _.UniqueName).ToHashSet();

			var member = dataStore.GetCodeMemberById(routedEvent.Member.Id);
			IEnumerable<TestName> coveringTests = new TestName[0];
			if (member != null)
				coveringTests = member.CoveringTests;
			var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;
			UITest[] affectedTests;
			using (var dataUpdates = new UIDataUpdate(dataStore))
			{
				affectedTests = dataStore.AllTests.Where(t => !t.IsIgnored && singularUpstreamHash.Contains(t.SnapshotComponent.UniqueName)).ToArray();
				foreach (var uiTest in affectedTests)
					uiTest.IsOutOfDate.Set(snapshotVersion);

				var impactedTests = GetTestsForNames(coveringTests);
				foreach (var uiTest in impactedTests.Where(t => t != null && !t.IsIgnored))
				{
					uiTest.IsImpacted.Set(snapshotVersion);
					uiTest.IsImpactionUnexecuted.Set(snapshotVersion);
				}
			}

			// Published after the update scope has closed, with only the out-of-date tests and not
			// the impacted ones.
			EventRouter.Publish(new TestResultsOutdatedEvent(affectedTests));
		}

		/// <summary>
		/// Expands names into UI tests: a plain test name maps to one store lookup, which may be
		/// null, while a fixture name adds every test of that fixture. For example, fixture F with
		/// tests F.a and F.b plus name G.c gives F.a, F.b and the lookup for G.c.
		/// </summary>
		private IList<UITest> GetTestsForNames(IEnumerable<TestName> testNames)
		{
			var affectedTests = new List<UITest>(testNames.Where(t => !t.IsFixtureTest).Select(dataStore.GetTest));
			foreach (var fixtureTest in testNames.Where(t => t.IsFixtureTest))
			{
				affectedTests.AddRange(dataStore.GetAllTestsForFixture(fixtureTest));
			}
			return affectedTests;
		}

		/// <summary>
		/// For each added component, its code members become UICodeMember entries, and any cached
		/// coverage under its unique name is removed from the cache and applied to it.
		/// </summary>
		public void ComponentsAdded(ComponentsAddedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				foreach (var e in routedEvent.Components)
				{
					var uiComponent = new UIComponent
					{
						DteName = e.DteName,
						SnapshotComponent = e
					};
					uiComponent.CodeMembers = e.Members.OfType<CodeMember>().Select(m => new UICodeMember(uiComponent, m)).ToArray();

					dataStore.AddComponent(uiComponent);

					var removedCoverage = removedComponentCache.TryGet(uiComponent.SnapshotComponent.UniqueName);
					if (removedCoverage != null)
					{
						removedComponentCache.Remove(uiComponent.SnapshotComponent.UniqueName);
						removedCoverage.InfuseComponentWithCoverage(uiComponent, null);
					}

					var tests = dataStore.GetAllTestsForComponent(e.UniqueName).ToArray();

					// We modify the tests directly.
					foreach (var t in tests)
					{
						// Existing tests of the component are re-pointed at the new snapshot
						// component instance.
						t.SnapshotComponent = e;
					}
				}
			}
		}

		/// <summary>
		/// Per-component coverage on every test is dropped in either case. With ClearState the
		/// component and its tests leave the store; otherwise its coverage is cached for
		/// ComponentsAdded, and Dictionary.Add throws if that name is already cached.
		/// </summary>
		public void ComponentRemoved(ComponentRemovedEvent routedEvent)
		{
			foreach (var t in dataStore.AllTests)
			{
				t.CoveredLinesOfCodeByComponentUniqueName.Remove(routedEvent.Component.UniqueName);
				t.CoveredExceptionLinesByComponentUniqueName.Remove(routedEvent.Component.UniqueName);
			}

			if (routedEvent.ClearState)
			{
				dataStore.RemoveComponent(routedEvent.Component.UniqueName);

				var uiTestsForComponet = dataStore.GetAllTestsForComponent(routedEvent.Component).ToArray();
				
				using (new UIDataUpdate(dataStore))
				{
					foreach (var t in uiTestsForComponet)
						dataStore.RemoveTest(t.TestName);
				}
			}
			else
			{
				var uiComponent = dataStore.GetComponent(routedEvent.Component.UniqueName);
				removedComponentCache.Add(uiComponent.SnapshotComponent.UniqueName, StreamableComponentCoverage.ExtractFromComponent(uiComponent));
			}
		}

		private IEnumerable<SnapshotComponent> GetUpstreamComponents(SnapshotComponent e)
		{
			var snapshot = ServiceLocator.Get<ISnapshot>();
			var upstreamComponents = snapshot.GetFlattenedUpwardsDependencies(e);
			return upstreamComponents;
		}

		public void BuildStartedForComponent(BuildStartedEvent routedEvent)
		{
			var uiComponent = UiComponentFromSnapshotComponent(routedEvent.Component);
			if (uiComponent != null)
				uiComponent.State.UpdateStateFromBuildStarted(routedEvent);

			EventRouter.Publish(new TestDataUpdatedEvent());
		}

		/// <summary>
		/// Discovered tests are processed only for a successful build whose event is a
		/// PrimaryBuildCompletedEvent, using the frameworks that need static analysis.
		/// </summary>
		public void BuildCompletedForComponent(BuildCompletedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				var uiComponent = UiComponentFromSnapshotComponent(routedEvent.Component);
				uiComponent?.State.UpdateStateFromBuildCompleted(routedEvent);

				if (routedEvent.WasSuccessful && routedEvent is PrimaryBuildCompletedEvent)
					ProcessDiscoveredTests(routedEvent.ComponentIdsInBuildEnvironment, routedEvent.Component, routedEvent.Component.PrimaryBuildOutput.DiscoveredTests, routedEvent.Component.TestFrameworkSelection.FrameworksRequiringStaticAnalysis);
			}
		}

		public void AnalysisStartedForComponent(PrimaryAnalysisStartedEvent routedEvent)
		{
			var uiComponent = UiComponentFromSnapshotComponent(routedEvent.Component);
			if (uiComponent != null)
				uiComponent.State.UpdateStateFromAnalysisStarted(routedEvent);

			EventRouter.Publish(new TestDataUpdatedEvent());
		}

		public void AnalysisAbortedForComponent(AnalysisAbortedEvent routedEvent)
		{
			var uiComponent = UiComponentFromSnapshotComponent(routedEvent.Component);
			uiComponent?.State.UpdateStateFromAnalysisAborted();

			EventRouter.Publish(new TestDataUpdatedEvent());
		}

		/// <summary>
		/// Successful analysis registers tests using the frameworks that need dynamic analysis.
		/// </summary>
		public void AnalysisCompletedForComponent(PrimaryAnalysisCompletedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				var uiComponent = UiComponentFromSnapshotComponent(routedEvent.Component);
				uiComponent?.State.UpdateStateFromAnalysisCompleted(routedEvent);

				if (routedEvent.AnalysisSuccessful)
					ProcessDiscoveredTests(routedEvent.ComponentIdsInAnalysisEnvironment, routedEvent.Component, routedEvent.Component.PrimaryAnalysisOutput.DiscoveredTests, routedEvent.Component.TestFrameworkSelection.FrameworksRequiringDynamicAnalysis);
			}
		}

		/// <summary>
		/// Stale tests are removed before the empty check, so a discovery with no tests still
		/// purges old ones. Registration stops if any component in the environment lacks a primary
		/// build output.
		/// </summary>
		private void ProcessDiscoveredTests(IList<ComponentUniqueName> ids, SnapshotComponent e, IList<DiscoveredTest> discoveredTests, TestFrameworkDescription[] selectedExtensionIds)
		{
			var testRegistrationEvents = new List<UITest>();
			RemoveStaleTests(e, selectedExtensionIds);

			if (discoveredTests.Count == 0)
				return;

			var components = ids.Select(_ => dataStore.GetComponent(_)).ToArray();
			if (components.Any(_ => _.SnapshotComponent.PrimaryBuildOutput == null))
			{
				return;
			}

			var entryLocationResolver = new TestEntryLocationResolver(components);
			bool anyTestsUnknown = false;
			// The descending sort on a boolean puts fixture tests first, so that CreateTest for a
			// member test can look up its fixture test, which is already in the store, to read its
			// pinned state.
			foreach (var discovered in discoveredTests.OrderByDescending(_ => _.TestName.IsFixtureTest)) 
			{
				var uiTest = dataStore.GetTest(discovered.TestName);
				if (uiTest == null)
				{
					anyTestsUnknown = true;
					uiTest = CreateTest(e, discovered);
				}

				uiTest.EntryLocation = entryLocationResolver.ResolveEntryLocation(e, discovered);
				uiTest.SnapshotComponent = e;
				uiTest.DiscoveryData = discovered.DiscoveryData;

				testRegistrationEvents.Add(uiTest);
			}

			// Ignored flags are recomputed for the component only when at least one test was newly
			// created.
			if (anyTestsUnknown)
			{
				var ignoredTestIdentifier = new IgnoredTestIdentifier();
				ignoredTestIdentifier.ReflagIgnoredTestsForComponent(e);
			}

			EventRouter.Publish(new TestLocationsRegisteredEvent(testRegistrationEvents));
		}

		/// <summary>
		/// A new test starts with its impacted, impaction-unexecuted and out-of-date flags set at
		/// version 0, and is pinned when the current engine mode pins new tests or its fixture test
		/// is pinned.
		/// </summary>
		private UITest CreateTest(SnapshotComponent e, DiscoveredTest discovered)
		{
			var test = new UITest(discovered.TestName, discovered.DiscoveryData) { UIComponent = dataStore.GetComponent(e.UniqueName) };

			test.IsImpacted.Set(0);
			test.IsImpactionUnexecuted.Set(0);
			test.IsOutOfDate.Set(0);

			dataStore.AddTest(test);

			// If this is all tests, or if its a fixture test with a pinned fixture.
			if (ServiceLocator.Get<IEngineModeController>().CurrentMode.PinNewTests || dataStore.GetTest(test.TestName.TestFixtureName).IsPinned)
				test.IsPinned = true;
			
			return test;
		}

		/// <summary>
		/// A stored test of this component is removed when its framework is among the selected
		/// ones, or is not applicable to the component at all, and its name is not among the
		/// component's known test ids. Tests of applicable but unselected frameworks are left
		/// alone.
		/// </summary>
		private void RemoveStaleTests(SnapshotComponent e, TestFrameworkDescription[] selectedExtensionIds)
		{
			var selectedExtensionIdNames = selectedExtensionIds.Select(_ => _.FrameworkName).ToArray();
			var applicableFrameworkNames = e.TestFrameworkSelection.AllApplicableFrameworks.Select(_ => _.FrameworkName).ToArray();

			var storedTestsWithMatchingFramework = dataStore.AllTests
				.Where(_ => _.SnapshotComponent.IsSameComponentAs(e)
					&& (selectedExtensionIdNames.Contains(_.DiscoveryData.TestFrameworkName) || !applicableFrameworkNames.Contains(_.DiscoveryData.TestFrameworkName)))
				.Select(_ => _.TestName);

			// All tests that weren't located have no info whatsoever
			var removedTests = storedTestsWithMatchingFramework.Except(e.GetAllKnownTestIds()).ToList();

			var ilogger = ServiceLocator.Get<ILogger>();
			foreach(var test in removedTests)
			{
				ilogger.LogLine("Removing test: " + test);
				dataStore.RemoveTest(test);
			}
		}

		/// <summary>
		/// Does nothing when the store holds no tests. Each executed test and, once per distinct
		/// fixture name, its fixture test gets the task id, the grid node and an impacted-flag
		/// clear at the event's version; for A.x and A.y, fixture A is handled once.
		/// </summary>
		public void TestExecutionStartedForComponent(TestExecutionStartedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				if (dataStore.AllTests.Count == 0)
					return;

				foreach (var t in routedEvent.Tests)
				{
					if (t.IsFixtureTest)
						throw new ApplicationException("Fixture test was in executed list. Not sure why this is possible - report as a bug.");

					var test = dataStore.GetTest(t);
					if (test != null)
					{
						test.AddExecutingTask(routedEvent.TaskId);
						test.IsImpacted.TryClear(routedEvent.SnapshotVersion);
						test.GridNode = routedEvent.GridNode;
						LogTestProcessed(test);
					}
				}

				foreach (var fixtureTest in routedEvent.Tests.Select(_ => _.TestFixtureName).Distinct())
				{
					var test = dataStore.GetTest(fixtureTest);
					if (test != null)
					{
						test.AddExecutingTask(routedEvent.TaskId);
						test.IsImpacted.TryClear(routedEvent.SnapshotVersion);
						test.GridNode = routedEvent.GridNode;
					}
				}
			}
		}

		/// <summary>
		/// Sorting on IsFixtureTest puts fixture tests last, so their outputs are built from member
		/// outputs that this loop has already assigned. Aborted results only remove the executing
		/// task.
		/// </summary>
		public void TestExecutionCompletedForComponent(TestExecutionCompletedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				if (dataStore.AllTests.Count == 0)
					return;

				TestExecutionOutput testOutput = null;
				foreach (var executedTest in routedEvent.Tests.OrderBy(t => t.TestName.IsFixtureTest))
				{
					var uiTest = dataStore.GetTest(executedTest.TestName);
					if (uiTest == null)
						continue;

					uiTest.RemoveExecutingTask(routedEvent.TaskId);

					if (executedTest.Result != ExecutedTest.ExecutionResult.Aborted)
					{
						TestExecutionOutput[] testOutcomes = uiTest.TestName.IsFixtureTest ? dataStore.GetAllTestsForFixture(uiTest.TestName).Where(e => e.ExecutionOutput != null).Select(e => e.ExecutionOutput).ToArray() : null;
						testOutput = new TestExecutionOutput(executedTest, uiTest.ExecutionOutput, testOutcomes, routedEvent.WorkspacePath, routedEvent.SnapshotVersion, routedEvent.ExecutedOnNode);

						// An output judged out of version is not stored, but the flags are still
						// cleared at the event's version and HasPassedBefore is still updated from
						// it.
						if (!testOutput.IsOutOfVersion)
							uiTest.ExecutionOutput = testOutput;
						uiTest.IsOutOfDate.TryClear(routedEvent.SnapshotVersion);
						uiTest.IsImpactionUnexecuted.TryClear(routedEvent.SnapshotVersion);
						uiTest.IsPrioritised.TryClear(routedEvent.SnapshotVersion);

						// Once a test has passed, this stays true whatever later outputs report.
						uiTest.HasPassedBefore = uiTest.HasPassedBefore || testOutput.IsPass;
					}

					LogTestProcessed(uiTest);
				}
			}
		}

		/// <summary>
		/// Removes the aborted task from each known test; names the store does not hold are
		/// skipped.
		/// </summary>
		public void TestExecutionAbortedForComponent(TestExecutionAbortedEvent routedEvent)
		{
			using (new UIDataUpdate(dataStore))
			{
				foreach (var t in routedEvent.TestsAborted)
				{
					var test = dataStore.GetTest(t);
					if (test == null)
						continue;

					test.RemoveExecutingTask(routedEvent.TaskId);

					// If the test was impacted and we never got an execution response back from the server, mark it as impacted again.
					if (test.IsImpactionUnexecuted.Value)
						test.IsImpacted.Set(test.IsImpactionUnexecuted.LastSetVersion);
					
					LogTestProcessed(test);
				}
			}
		}

		/// <summary>
		/// Only the prioritised flag is force-cleared; executing tasks and outputs are left
		/// unchanged.
		/// </summary>
		public void TestTaskKilled(TestTaskKilledEvent e)
		{
			using (new UIDataUpdate(dataStore))
			{
				foreach (var t in e.AffectedTests)
				{
					var test = dataStore.GetTest(t);
					if (test == null)
						continue;
					test.IsPrioritised.ForceClear();
					LogTestProcessed(test);
				}
			}
		}

		private static void LogTestProcessed(UITest e)
		{
			ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Verbose, "Processed test completed.", new object[] { "Test name", e.TestName, e });
		}
	}
}
