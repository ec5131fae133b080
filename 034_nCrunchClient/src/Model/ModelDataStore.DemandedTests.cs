/*
 * Turns a demanded UI item into the model tests it stands for: a single test or fixture, a
 * component, a namespace or a category. The iterator is lazy, so lookups run only as the caller
 * enumerates, and an item of any other type yields nothing. Apart from the named test or fixture
 * itself, explicit tests are passed over unless the demanded item is itself explicit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Common;
using nCrunch.TaskRunner;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        private IEnumerable<ModelTest> ModelTests(object demandedItem, bool includeFixtureTest, bool demandedItemIsExplicit)
        {
            if (demandedItem is TestName)
            {
                var testName = (TestName)demandedItem;

                // For a fixture, the fixture's own test comes first, and only when
                // includeFixtureTest is set; its child tests follow.
                if (testName.IsFixtureTest)
                {
                    if (includeFixtureTest)
                        yield return GetTest(testName);

                    foreach (var modelTest in GetAllTestsForFixture(testName))
                    {
                        if (demandedItemIsExplicit || !modelTest.DiscoveryData.IsExplicit)
                            yield return modelTest;
                    }

                    // Stops here so the fixture is not also returned by the single-test yield
                    // below.
                    yield break;
                }

                yield return GetTest(testName);
            }
            else if (demandedItem is ComponentUniqueName)
            {
                ComponentUniqueName id = (ComponentUniqueName) demandedItem;

                foreach (var modelTest in GetAllTestsForComponent(id))
                {
                    if (demandedItemIsExplicit || !modelTest.DiscoveryData.IsExplicit)
                        yield return modelTest;
                }
            }
            else if (demandedItem is UINamespace)
            {
                var uiNamespace = (UINamespace) demandedItem;
                var currentNamespace = uiNamespace.Namespace;

                foreach (var modelTest in AllTests)
                {
                    // An exact match also pairs a null namespace with tests that have no
                    // namespace. A segment also matches any namespace that starts with its text,
                    // e.g. "Foo" matches "Foo.Bar".
                    if ((modelTest.DiscoveryData.Namespace == currentNamespace ||
                         (uiNamespace.IsSegment && currentNamespace != null &&
                          modelTest.DiscoveryData.Namespace != null &&
                          modelTest.DiscoveryData.Namespace.StartsWith(currentNamespace))) &&
                        (demandedItemIsExplicit || !modelTest.DiscoveryData.IsExplicit))
                    {
                        yield return modelTest;
                    }
                }
            }
            else if (demandedItem is UICategory)
            {
                var category = ((UICategory) demandedItem).Category;

                foreach (var modelTest in AllTests)
                {
                    // A null category stands for uncategorised tests, so it matches those with an
                    // empty category list.
                    if ((modelTest.DiscoveryData.Categories.Contains(category) ||
                         (category == null &&
                          modelTest.DiscoveryData.Categories.Length == 0)) &&
                        (demandedItemIsExplicit || !modelTest.DiscoveryData.IsExplicit))
                    {
                        yield return modelTest;
                    }
                }
            }
        }
    }
}
