/*
 * Finds the model tests for a UI-selected item by the item's runtime type: a test, a fixture with
 * its tests, a component, a namespace or a category. Tests are yielded lazily, so lookups run only
 * as the caller enumerates. Explicit tests found through a fixture, component, namespace or
 * category are skipped unless includeExplicitTests is set. An item of any other type yields
 * nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.RemoteCalls;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        public IEnumerable<ModelTest> RetrieveTests(IUIBoundUniqueName uiBoundUniqueName, bool includeFixtureTest, bool includeExplicitTests)
        {
            var entity = uiBoundUniqueName;

            if (entity is TestName)
            {
                var nonFixtureUnit = (TestName)entity; 
                // A plain test is returned even if explicit. A fixture returns itself first only
                // when includeFixtureTest is set, then each of its tests.
                if (!nonFixtureUnit.IsFixtureTest)
                    yield return GetTest(nonFixtureUnit);
                else
                {
                    if (includeFixtureTest)
                        yield return GetTest(nonFixtureUnit);

                    foreach (var testInFixture in GetAllTestsForFixture(nonFixtureUnit))
                    {
                        if (!includeExplicitTests && testInFixture.DiscoveryData.IsExplicit)
                            continue;

                        yield return testInFixture;
                    }
                }
            }
            else if (entity is ComponentUniqueName)
            {
                var component = (ComponentUniqueName)entity;

                foreach (var test in GetAllTestsForComponent(component))
                {
                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (entity is UINamespace)
            {
                var namespaceItem = (UINamespace) entity;
                var namespaceString = namespaceItem.Namespace;

                foreach (var test in AllTests)
                {
                    // Matches the exact namespace, or, for a segment, any namespace starting with
                    // it; e.g. segment "A.B" matches "A.B.C". The null checks keep StartsWith from
                    // running on null.
                    if ((test.DiscoveryData.Namespace == namespaceString || namespaceItem.IsSegment && namespaceString != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith(namespaceString)))
                    {
                        if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }
                }
            }
            else if (entity is UICategory)
            {
                var categoryString = ((UICategory)entity).Category;

                foreach (var test in AllTests)
                {
                    // A null category selects only tests with no categories at all. Otherwise any
                    // test listing the category matches.
                    if ((test.DiscoveryData.Categories.Contains(categoryString) || categoryString == null && test.DiscoveryData.Categories.Length == 0))
                    {
                        if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }
                }
            }
        }
    }
}
