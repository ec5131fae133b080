/*
 * Turns a selection object into the tests it stands for, choosing a branch by the reference's
 * runtime type: a test name, a component, a namespace or a category. Each branch walks tests from
 * the store, either per fixture, per component or across all of AllTests, and drops explicit tests
 * unless includeExplicitTests is set. Results are produced lazily, so the store is read only as
 * the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// A reference of any other type yields an empty sequence. Because this is an iterator, the
        /// type checks and lookups run only when the result is enumerated, not at call time.
        /// </summary>
        public IEnumerable<ModelTest> GetTestsForReference(object reference, bool includeExplicitTests = false)
        {
            if (reference is TestName)
            {
                var fullTestName = (TestName)reference;

                if (fullTestName.IsFixtureTest)
                {
                    // The fixture's own test is yielded even when it is explicit; the explicit
                    // filter applies only to the tests inside the fixture.
                    yield return GetTest(fullTestName);

                    foreach (var testInFixture in GetAllTestsForFixture(fullTestName))
                    {
                        if (!includeExplicitTests && testInFixture.DiscoveryData.IsExplicit)
                        {
                            continue;
                        }

                        yield return testInFixture;
                    }
                }
                else
                {
                    // A single named test is yielded without any check on whether it is explicit.
                    yield return GetTest(fullTestName);
                }
            }
            else if (reference is ComponentUniqueName)
            {
                var componentUniqueName = (ComponentUniqueName)reference;

                foreach (var testInComponent in GetAllTestsForComponent(componentUniqueName))
                {
                    if (!includeExplicitTests && testInComponent.DiscoveryData.IsExplicit)
                    {
                        continue;
                    }

                    yield return testInComponent;
                }
            }
            else if (reference is UINamespace)
            {
                var namespaceReference = (UINamespace)reference;
                var @namespace = namespaceReference.Namespace;

                foreach (var test in AllTests)
                {
                    if (test.DiscoveryData.Namespace != @namespace)
                    {
                        // Without an exact match, a test is kept only for a segment reference and
                        // only by prefix, so segment "A.B" keeps tests in "A.B.C". A null
                        // namespace on either side excludes the test.
                        if (!namespaceReference.IsSegment || @namespace == null || test.DiscoveryData.Namespace == null || !test.DiscoveryData.Namespace.StartsWith(@namespace))
                        {
                            continue;
                        }
                    }

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                    {
                        continue;
                    }

                    yield return test;
                }
            }
            else if (reference is UICategory)
            {
                var reference2 = (UICategory)reference;
                var contextCategoryWeMightBeLookingFor = reference2.Category;

                foreach (var test in AllTests)
                {
                    if (!test.DiscoveryData.Categories.Contains(contextCategoryWeMightBeLookingFor))
                    {
                        // A null category selects tests that have no categories at all. A non-null
                        // category needs an exact entry in the test's category list.
                        if (contextCategoryWeMightBeLookingFor != null || test.DiscoveryData.Categories.Length != 0)
                        {
                            continue;
                        }
                    }

                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                    {
                        continue;
                    }

                    yield return test;
                }
            }
        }
    }
}
