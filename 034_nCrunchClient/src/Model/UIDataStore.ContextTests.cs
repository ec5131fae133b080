/*
 * Turns a UI selection object into the tests it covers, choosing by the object's runtime type: a
 * test name, component, namespace or category. Tests are yielded lazily. Explicit tests are
 * dropped unless suppressFiltering is true, except when a single named test or the fixture test
 * itself is returned. A context of any other type yields nothing.
 */
#pragma warning disable S101
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class UIDataStore : IUIDataStore
    {
        /// <summary>
        /// As an iterator, nothing is looked up until the caller enumerates the result, and each
        /// enumeration repeats the whole scan.
        /// </summary>
        public IEnumerable<UITest> GetUIRelevantTestsForContext(object context, bool includeFixtureTest, bool suppressFiltering)
        {
            if (context is TestName)
            {
                var name = (TestName) context;

                if (name.IsFixtureTest)
                {
                    if (includeFixtureTest)
                    {
                        yield return GetTest(name);
                    }

                    // The fixture's children are filtered for explicit tests, but the fixture test
                    // yielded above is not.
                    foreach (var test in GetAllTestsForFixture(name))
                    {
                        if (suppressFiltering || !test.DiscoveryData.IsExplicit)
                        {
                            yield return test;
                        }
                    }
                }
                else
                {
                    // A non-fixture name yields just that test, whether or not it is explicit, and
                    // includeFixtureTest has no effect.
                    yield return GetTest(name);
                }
            }
            else if (context is UIComponent)
            {
                var uiData = (UIComponent) context;

                foreach (var test in GetAllTestsForComponent(uiData))
                {
                    if (suppressFiltering || !test.DiscoveryData.IsExplicit)
                    {
                        yield return test;
                    }
                }
            }
            else if (context is UINamespace)
            {
                var uiData = (UINamespace)context;
                var namespaceName = uiData.Namespace;

                foreach (var test in AllTests)
                {
                    // An exact namespace match always counts. For a segment, a plain string prefix
                    // also counts, so "A.B" takes in tests in "A.B.C". The null checks keep
                    // StartsWith from running on a missing namespace.
                    if ((test.DiscoveryData.Namespace == namespaceName || uiData.IsSegment && namespaceName != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith(namespaceName)) &&
                        (suppressFiltering || !test.DiscoveryData.IsExplicit))
                    {
                        yield return test;
                    }
                }
            }
            else
            {
                if (context is UICategory)
                {
                    var category = (context as UICategory).Category;

                    foreach (var test in AllTests)
                    {
                        // A null category also picks up uncategorised tests, meaning those whose
                        // Categories array is empty.
                        if ((test.DiscoveryData.Categories.Contains(category) || (category == null && test.DiscoveryData.Categories.Length == 0)) &&
                            (suppressFiltering || !test.DiscoveryData.IsExplicit))
                        {
                            yield return test;
                        }
                    }
                }
            }
        }
    }
}
#pragma warning restore S101
