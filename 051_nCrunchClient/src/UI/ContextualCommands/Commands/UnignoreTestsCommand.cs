/*
 * Adds a command that removes ignore rules for tests, fixtures, namespaces, components and
 * categories. On the engine, every selected object is mapped to IgnoreLevel objects that share a
 * single SelectorManipulator. Each level then unignores its tests, and the changes are applied in
 * one step. After that, the processing queue is pruned and the ignored flags are recalculated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI.ContextualCommands.Commands.IgnoreSelectorManipulation;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class UnignoreTestsCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData()
		{
			return null;
		}

		public Type[] GetApplicableContextualObjectTypes() => new[] {typeof(SimplifiedTest), typeof(ComponentUniqueName), typeof(UINamespace), typeof(UICategory)};

		public string GetName(object[] contextualObjects, string adjective) => "Unignore" + adjective + "test".PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1);

		public string SubmenuName => null;

		public int Precedence => 100;

		public void Execute(object[] contextualObjects)
		{
			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				// Test objects from the UI are swapped for model tests, so the checks below work
				// with ModelTest.
				contextualObjects = ContextualCommandHelper.ConvertTestsToModelTests(contextualObjects);

				// A single manipulator gathers the changes for all objects, so
				// ApplySelectorChanges runs once after the loop.
				var manipulator = new SelectorManipulator();
				foreach (var contextualObject in contextualObjects)
				{
					var ignoreChanges = getIgnoreLevelsForIgnoreAction(manipulator, contextualObject);
					if (ignoreChanges == null)
						continue;

					foreach (var ignoreChange in ignoreChanges)
						ignoreChange.UnignoreTestsAtLevel();
				}
				manipulator.ApplySelectorChanges();

				// RemoveIgnoredTestsFromProcessingQueue does not read _manipulator, so the null
				// argument is never used.
				var ignorer = new TestIgnorer(null);
				ignorer.RemoveIgnoredTestsFromProcessingQueue();

				var identifier = new IgnoredTestIdentifier();
				identifier.ReflagIgnoredTests();
			});
		}

		private static IList<IgnoreLevel> getIgnoreLevelsForIgnoreAction(SelectorManipulator manipulator, object contextualObject)
		{
			var dataStore = ServiceLocator.Get<IModelDataStore>();
			// Grouping-strategy nodes and null entries have no ignore level of their own and are
			// skipped.
			if (contextualObject is TestTreeGroupingStrategy || contextualObject == null)
				return null;

			if (contextualObject is ModelTest)
			{
				var test = (ModelTest)contextualObject;
				// A fixture test is unignored at fixture level, and any other test at test level.
				if (test.TestName.IsFixtureTest)
					return new IgnoreLevel[] { new FixtureIgnoreLevel(dataStore, manipulator, test) };

				return new IgnoreLevel[] { new TestIgnoreLevel(dataStore, manipulator, test) };
			}
			if (contextualObject is UINamespace)
				return ((UINamespace)contextualObject).GetFixturesWithinNamespace(dataStore).Select(t => (IgnoreLevel)(new FixtureIgnoreLevel(dataStore, manipulator, t))).ToList();

			if (contextualObject is ComponentUniqueName)
				return new IgnoreLevel[] { new ProjectIgnoreLevel(dataStore, manipulator, dataStore.GetModelComponent((ComponentUniqueName)contextualObject)) };

			if (contextualObject is UICategory)
				return ((UICategory)contextualObject).GetTestsWithCategory(dataStore).Select(t => (IgnoreLevel)(new TestIgnoreLevel(dataStore, manipulator, t))).ToList();

			// Any other object type throws, which aborts the rest of the queued action.
			throw new NotSupportedException("Unknown ignorable object: " + contextualObject);
		}

		public bool CanExecute(object[] contextualObjects)
		{
			// Tests need to be currently ignored, while any namespace, component or category makes
			// the command available.
			return contextualObjects.OfType<SimplifiedTest>().Any(t => t.IsIgnored) ||
				contextualObjects.OfType<UINamespace>().Any() ||
				contextualObjects.OfType<ComponentUniqueName>().Any() ||
				contextualObjects.OfType<UICategory>().Any();
		}

		public Image Image => ContextualCommandResources.Unignore;
	}
}
