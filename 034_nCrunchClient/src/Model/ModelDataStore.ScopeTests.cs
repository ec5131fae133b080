/*
 * Lists the tests that fall inside a scope object chosen in the tree, with one branch for each
 * kind of scope: a single test or fixture, a component, a namespace, or a category. A fixture
 * expands to the tests it holds, and a namespace or category is matched against every test's
 * discovery data. Explicit tests are dropped unless asked for, and a scope of any other type
 * yields nothing.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Tree;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.IO.File;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// Results are produced lazily as the caller enumerates, so the tests are read at
        /// enumeration time, not at the call.
        /// </summary>
        public IEnumerable<ModelTest> GetTestsInScope(object scope, bool includeFixtureTest, bool includeExplicitTests)
        {
            if (scope is TestName)
            {
                var specificTestScope = (TestName)scope;

                if (specificTestScope.IsFixtureTest)
                {
                    // The fixture's own test is yielded without the explicit filter, as is a
                    // single non-fixture test below.
                    if (includeFixtureTest)
                        yield return GetTest(specificTestScope);

                    foreach (var testFromFixture in GetAllTestsForFixture(specificTestScope))
                    {
                        if (!includeExplicitTests && testFromFixture.DiscoveryData.IsExplicit)
                            continue;

                        yield return testFromFixture;
                    }
                }
                else
                {
                    yield return GetTest(specificTestScope);
                }
            }
            else if (scope is ComponentUniqueName)
            {
                var componentScope = (ComponentUniqueName)scope;

                foreach (var test in GetAllTestsForComponent(componentScope))
                {
                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (scope is UINamespace)
            {
                var namespaceScope = (UINamespace)scope;

                var namespaceToTest = namespaceScope.Namespace;
                foreach (var test in AllTests)
                {
                    // A test is kept on an exact namespace match or, for a segment scope, when its
                    // namespace starts with the scope's text, so segment "A.B" also keeps tests in
                    // "A.B.C".
                    if (test.DiscoveryData.Namespace != namespaceToTest &&
                        !(namespaceScope.IsSegment && namespaceToTest != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith(namespaceToTest)))
                    {
                        continue;
                    }

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (scope is UICategory)
            {
                var categoryToTest = ((UICategory)scope).Category;

                foreach (var test in AllTests)
                {
                    // A test is skipped unless it has the category; a null category instead keeps
                    // tests that have no categories at all.
                    if (!test.DiscoveryData.Categories.Contains(categoryToTest) && (categoryToTest != null || test.DiscoveryData.Categories.Length != 0))
                        continue;

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
        }
    }
}
