/*
 * Turns a query object into the sequence of matching tests, choosing a branch by the query's
 * runtime type: a test name (single test or fixture), a component, a namespace node or a category
 * node. Results are produced lazily as the caller enumerates. Each branch that searches a group
 * skips explicit tests unless allowExplicit is set. A query of any other type yields nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
	public partial class ModelDataStore : IModelDataStore
	{
		private static IEnumerable<ModelTest> GetTestsMatchingQuery(IModelDataStore dataStore, object nameQuery, bool includeFixtureTest, bool allowExplicit)
		{
			if (nameQuery is TestName)
			{
				var testNameQuery = (TestName) nameQuery;

				if (testNameQuery.IsFixtureTest)
				{
					// The fixture's own test comes first, and only when requested; the explicit
					// check is not applied to it.
					if (includeFixtureTest)
						yield return dataStore.GetTest(testNameQuery);

					foreach (var nextTest in dataStore.GetAllTestsForFixture(testNameQuery))
					{
						if (!allowExplicit && nextTest.DiscoveryData.IsExplicit)
							continue;

						yield return nextTest;
					}
				}
				else
				{
					// A plain test name goes straight to GetTest, without the explicit check.
					yield return dataStore.GetTest(testNameQuery);
				}
			}
			else if (nameQuery is ComponentUniqueName)
			{
				var componentNameToMatch = (ComponentUniqueName) nameQuery;

				foreach (var nextTest in dataStore.GetAllTestsForComponent(componentNameToMatch))
				{
					if (!allowExplicit && nextTest.DiscoveryData.IsExplicit)
						continue;

					yield return nextTest;
				}
			}
			else if (nameQuery is UINamespace)
			{
				var namespaceNodeToMatch = (UINamespace) nameQuery;
				var namespaceToMatch = namespaceNodeToMatch.Namespace;

				foreach (var nextTest in dataStore.AllTests)
				{
					// A test matches on exact namespace equality, so null matches only null. For a
					// segment node it also matches when its namespace starts with the node's text:
					// node Foo matches Foo.Bar, and also FooBar, because no separator is checked.
					if ((nextTest.DiscoveryData.Namespace != namespaceToMatch) && (!namespaceNodeToMatch.IsSegment || namespaceToMatch == null || nextTest.DiscoveryData.Namespace == null || !nextTest.DiscoveryData.Namespace.StartsWith(namespaceToMatch)))
						continue;

					if (!allowExplicit && nextTest.DiscoveryData.IsExplicit)
						continue;

					yield return nextTest;
				}
			}
			else if (nameQuery is UICategory)
			{
				var categoryNodeToMatch = (UICategory) nameQuery;
				var categoryToMatch = categoryNodeToMatch.Category;

				foreach (var nextTest in dataStore.AllTests)
				{
					// A test matches when its categories contain the node's category. A null
					// category instead matches tests that have no categories at all.
					if (!nextTest.DiscoveryData.Categories.Contains(categoryToMatch) && !(categoryToMatch == null && nextTest.DiscoveryData.Categories.Length == 0))
						continue;

					if (!allowExplicit && nextTest.DiscoveryData.IsExplicit)
						continue;

					yield return nextTest;
				}
			}
		}
	}
}
