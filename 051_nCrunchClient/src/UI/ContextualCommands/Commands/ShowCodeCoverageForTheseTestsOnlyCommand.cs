/*
 * Adds a context-menu command that narrows the coverage display to the selected tests. The work
 * runs on the engine through EngineActionRequester: the selection is widened to whole atomic
 * fixtures and their child tests, then published as a CoverageFilterChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class ShowCodeCoverageForTheseTestsOnlyCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData()
		{
			return null;
		}

		public Type[] GetApplicableContextualObjectTypes()
		{
			return new[] { typeof(TestName) };
		}

		public string GetName(object[] contextualObjects, string adjective)
		{
			// The adjective is substituted into {0}, and "test" becomes plural unless exactly one
			// TestName is selected.
			var name = string.Format("Show coverage for{0}test".PluraliseWhere(contextualObjects.OfType<TestName>().Count() != 1) + " only", adjective);
			return name;
		}

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				var testNames = contextualObjects.OfType<TestName>().ToHashSet();
				var dataStore = ServiceLocator.Get<IModelDataStore>();
				// For a child test whose fixture is atomic, the fixture is added first so that the
				// next loop expands it. ToArray copies the matches because the set is modified
				// inside the loop.
				foreach (var fixtureTest in testNames.Where(t => !t.IsFixtureTest && dataStore.GetTest(t).DiscoveryData.FixtureIsAtomic).ToArray())
					testNames.Add(fixtureTest.TestFixtureName);

				// For example, picking one test in an atomic fixture with three tests publishes
				// the fixture plus all three tests.
				foreach (var fixtureTest in testNames.Where(t => t.IsFixtureTest).ToArray())
					testNames.AddRange(dataStore.GetAllTestsForFixture(fixtureTest).Select(t => t.TestName));

				EventRouter.Publish(new CoverageFilterChangedEvent(testNames.ToArray()));
			});
		}

		public bool CanExecute(object[] contextualObjects)
		{
			return contextualObjects.Length >= 1;
		}

		public int Precedence => 70;

		public Image Image => ContextualCommandResources.Spy;
	}
}
