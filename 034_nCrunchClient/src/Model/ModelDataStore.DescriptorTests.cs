/*
 * Turns a code object descriptor into the model tests it covers, by checking its concrete type: a
 * test or fixture name, a component, a namespace or a category. Explicit tests are skipped unless
 * includeExplicitTests is set, except a test named directly or the fixture's own test. A
 * descriptor of any other type yields no tests. Results are produced lazily as the caller
 * iterates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Core.Model;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        IEnumerable<ModelTest> IModelDataStore.EnumerateTests(ICodeObjectDescriptor target, bool includeFixtureTest, bool includeExplicitTests = false)
        {
            if (target is TestName)
            {
                var testName = (TestName)target;

                // For a fixture, the fixture's own test is yielded first, and only when
                // includeFixtureTest is set, followed by each test in that fixture.
                if (testName.IsFixtureTest)
                {
                    if (includeFixtureTest)
                        yield return GetTest(testName);

                    foreach (var test in GetAllTestsForFixture(testName))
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
                // Ends the iterator so that a descriptor that has already matched is not checked
                // against the later types.
                yield break;
            }

            if (target is ComponentUniqueName)
            {
                var componentId = (ComponentUniqueName)target;
                foreach (var test in GetAllTestsForComponent(componentId))
                {
                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
                yield break;
            }

            if (target is UINamespace)
            {
                var uiNamespace = target as UINamespace;
                var ns = uiNamespace.Namespace;

                foreach (var test in this.AllTests)
                {
                    var candidateNamespace = test.DiscoveryData.Namespace;

                    // A segment also matches by plain string prefix, so the segment "A.B" accepts
                    // "A.B", "A.B.C" and "A.BC". A null namespace matches only tests whose
                    // namespace is null.
                    var namespaceMatches = candidateNamespace == ns || uiNamespace.IsSegment && ns != null && candidateNamespace != null && candidateNamespace.StartsWith(ns);

                    if (!namespaceMatches)
                        continue;

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }

                yield break;
            }

            if (target is UICategory)
            {                
                var category = ((UICategory)target).Category;
                foreach (var test in this.AllTests)
                {
                    // A test is kept if its categories contain the requested one. A null category
                    // also keeps tests with no categories: with Categories empty, the second
                    // clause is false, so the test passes.
                    if (!test.DiscoveryData.Categories.Contains(category) && (category != null || test.DiscoveryData.Categories.Length > 0))
                        continue;

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }

                yield break;
            }
        }
    }
}
