/*
 * Resolves a selected UI item into the model tests it stands for. The item can be a test name, a
 * component, a namespace or a category, and it is dispatched by its runtime type. Explicit tests
 * are left out unless the caller asks for them. Results are produced lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Log;
using nCrunch.Client.Utility;

namespace nCrunch.Client.Model
{
    /// <summary>
    /// Top-level access point for model data
    /// </summary>
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// The iterator body runs only when the result is enumerated. An item of any other type
        /// yields an empty sequence.
        /// </summary>
        private IEnumerable<ModelTest> EnumerateMatchingTests(object item, bool includeFixtureTest, bool includeExplicitTests)
        {
            if (item is TestName)
            {
                TestName testName = (TestName)item;
                if (testName.IsFixtureTest)
                {
                    // The fixture test comes first, ahead of its child tests, and the explicit
                    // filter is not applied to it.
                    if (includeFixtureTest)
                        yield return GetTest(testName);

                    foreach (ModelTest test in GetAllTestsForFixture(testName))
                    {
                        if (includeExplicitTests || !test.DiscoveryData.IsExplicit)
                            yield return test;
                    }
                }
                else
                {
                    // A single non-fixture test is yielded even when it is explicit, because
                    // includeExplicitTests is not checked on this path.
                    yield return GetTest(testName);
                }
            }
            else if (item is ComponentUniqueName)
            {
                ComponentUniqueName componentName = (ComponentUniqueName)item;
                foreach (ModelTest test in GetAllTestsForComponent(componentName))
                {
                    if (includeExplicitTests || !test.DiscoveryData.IsExplicit)
                        yield return test;
                }
            }
            else if (item is UINamespace)
            {
                UINamespace uiNamespace = (UINamespace)item;
                string namespaceName = uiNamespace.Namespace;
                foreach (ModelTest test in AllTests)
                {
                    string testNamespace = test.DiscoveryData.Namespace;
                    // A test matches on an exact namespace, or on a string prefix when the item is
                    // a segment. For example, segment "A.B" matches "A.B.C". A null namespace
                    // matches only tests whose namespace is also null.
                    bool matches = testNamespace == namespaceName
                        || (uiNamespace.IsSegment && namespaceName != null && testNamespace != null && testNamespace.StartsWith(namespaceName));

                    if (matches && (includeExplicitTests || !test.DiscoveryData.IsExplicit))
                        yield return test;
                }
            }
            else if (item is UICategory)
            {
                string category = ((UICategory)item).Category;
                foreach (ModelTest test in AllTests)
                {
                    // A null category stands for uncategorised tests, so it matches tests with an
                    // empty Categories array.
                    bool matches = test.DiscoveryData.Categories.Contains(category)
                        || (category == null && test.DiscoveryData.Categories.Length == 0);

                    if (matches && (includeExplicitTests || !test.DiscoveryData.IsExplicit))
                        yield return test;
                }
            }
        }
    }
}
