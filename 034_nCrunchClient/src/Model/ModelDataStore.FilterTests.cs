/*
 * Turns a filter object into the model tests it selects, choosing the branch by the filter's
 * runtime type: a test name, a component, a namespace or a category. Results are produced lazily,
 * so the store is only read as the caller enumerates, and a filter of any other type yields
 * nothing. Explicit tests are left out unless includeExplicitTests is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {        
        private IEnumerable<ModelTest> EnumerateTestsForFilter(object filter, bool includeInclusiveTests, bool includeExplicitTests)
        {
            if (filter is TestName)
            {
                TestName testName = (TestName) filter;

                // A fixture name expands to the fixture's own test (only when
                // includeInclusiveTests is set) followed by its child tests. A plain test name
                // yields that one test without the explicit check.
                if(testName.IsFixtureTest)
                {
                    if (includeInclusiveTests)
                        yield return GetTest(testName);

                    foreach (ModelTest test in GetAllTestsForFixture(testName))
                    {
                        if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }
                }
                else
                {
                    yield return GetTest(testName);
                }
            }
            else if (filter is ComponentUniqueName)
            {
                ComponentUniqueName id = (ComponentUniqueName)filter;
                foreach (ModelTest test in GetAllTestsForComponent(id))
                {
                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (filter is UINamespace)
            {
                UINamespace namespaceDefinition = (UINamespace) filter;
                string testNamespace = namespaceDefinition.Namespace;
                foreach (ModelTest test in AllTests)
                {
                    // Skips a test unless its namespace equals the filter's, or the filter is a
                    // segment and the test namespace starts with it. For example, segment "A.B"
                    // keeps "A.B.C" and also "A.BX", because StartsWith checks characters, not dot
                    // boundaries.
                    if (test.DiscoveryData.Namespace != testNamespace &&
                        (!namespaceDefinition.IsSegment || testNamespace == null || test.DiscoveryData.Namespace == null ||
                         !test.DiscoveryData.Namespace.StartsWith(testNamespace)))
                        continue;

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (filter is UICategory)
            {
                string testCategory = ((UICategory)filter).Category;
                foreach (ModelTest test in AllTests)
                {
                    // Keeps tests that list the category; a null category instead matches only
                    // tests with no categories at all.
                    if (!test.DiscoveryData.Categories.Contains(testCategory) &&
                        (testCategory != null || test.DiscoveryData.Categories.Length != 0))
                        continue;

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
        }        
    }
}
