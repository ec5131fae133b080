/*
 * Turns tests, fixtures, namespaces, components and categories into ignore selectors held by a
 * SelectorManipulator. Namespaces become per-fixture selectors, categories become per-test
 * selectors, and components get an all-tests selector. The selectors are only passed to the
 * manipulator here and are not applied. The class can also drop queued local test runs whose tests
 * are all ignored.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Client.UI.ContextualCommands.Commands.IgnoreSelectorManipulation;
using nCrunch.Common;
using nCrunch.Core.Configuration.IgnoredTestSelectors;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class TestIgnorer
	{
		private readonly SelectorManipulator _manipulator;

		public TestIgnorer(SelectorManipulator manipulator)
		{
			_manipulator = manipulator;
		}

		public void IgnoreTests(IEnumerable<TestName> testIds)
		{
			var model = ServiceLocator.Get<IModelDataStore>();
			foreach (var testId in testIds)
			{
				var test = model.GetTest(testId);
				// Names that the model cannot resolve are skipped without error.
				if (test == null)
					continue;

				if (testId.IsFixtureTest)
					IgnoreFixture(test);
				else
					IgnoreTest(test);
			}
		}

		public void RemoveIgnoredTestsFromProcessingQueue()
		{
			var queue = ServiceLocator.Get<IProcessingQueue>();
			var testExecutionFilter = new IgnoredTestIdentifier();
			// A LocalTestExecutionTask is removed only when no test id remains after ignored ids
			// are filtered out. For example, a task for tests A and B with only A ignored stays
			// queued.
			queue.RemoveTasks(x => x is LocalTestExecutionTask && !testExecutionFilter.RemoveIgnoredTestIds(x.TargetComponent.UniqueName, ((LocalTestExecutionTask)x).TestIdsToExecute).Any());
		}

		public void IgnoreTest(ModelTest test)
		{
			// The selector matches on the full name, capability and duplicated dimension, so only
			// that exact variant is ignored.
			var newSelector = new NamedTestSelector
			{
				TestName = test.TestName.FullTestName,
				Capability = test.TestName.DistributedCapability,
				DuplicatedDimension = test.TestName.DuplicatedDimension
			};
			_manipulator.AddSelector(test.ModelComponent, newSelector);
		}

		public void IgnoreFixture(ModelTest fixture)
		{
			// The fixture's DistributedCapability is stored as the selector's Dimension.
			var newSelector = new FixtureTestSelector
			{
				FixtureName = fixture.TestName.FixtureNameWithParameters,
				Dimension = fixture.TestName.DistributedCapability
			};
			_manipulator.AddSelector(fixture.ModelComponent, newSelector);
		}

		public void IgnoreNamespaces(IList<UINamespace> namespacesToIgnore)
		{
			foreach (var t in namespacesToIgnore)
				IgnoreNamespace(t);
		}

		private void IgnoreNamespace(UINamespace namespaceToIgnore)
		{
			foreach (var fixture in namespaceToIgnore.GetFixturesWithinNamespace(ServiceLocator.Get<IModelDataStore>()))
				IgnoreFixture(fixture);
		}

		public void IgnoreComponents(IList<ComponentUniqueName> componentsToIgnore)
		{
			var model = ServiceLocator.Get<IModelDataStore>();
			// Each component name is resolved through the model and gets its own AllTestsSelector.
			foreach (var component in componentsToIgnore.Select(model.GetModelComponent))
			{
				var newSelector = new AllTestsSelector();
				_manipulator.AddSelector(component, newSelector);
			}
		}

		public void IgnoreCategories(IList<UICategory> categoriesToIgnore)
		{
			foreach (var category in categoriesToIgnore)
			{
				var model = ServiceLocator.Get<IModelDataStore>();
				// Each test in the category gets its own named selector, not a category-wide rule.
				foreach (var test in category.GetTestsWithCategory(model))
					IgnoreTest(test);
			}
		}
	}
}
