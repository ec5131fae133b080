/*
 * Resolves an identifier object to a lazy sequence of tests, choosing the lookup by the
 * identifier's runtime type. A TestName gives a single test, or for a fixture its tests,
 * optionally with the fixture itself. A ComponentUniqueName gives that component's tests. A
 * UINamespace or UICategory gives a filtered scan of AllTests. Except for a single named test or
 * the fixture itself, explicit tests are skipped unless keepExplicitTests is set. Any other
 * identifier type, including null, yields nothing.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Coverage;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        public IEnumerable<ModelTest> GetTestsForIdentifier(object id, bool includeFixtureTest, bool keepExplicitTests)
        {
            var testName = id as TestName;
            if (testName != null)
            {
                var name = testName;

                // For a fixture, the fixture test itself comes first when requested, then its
                // children, filtered for explicit ones.
                if (name.IsFixtureTest)
                {
                    if (includeFixtureTest)
                        yield return GetTest(name);

                    foreach (var optional in GetAllTestsForFixture(name))
                    {
                        if ((keepExplicitTests == false) && optional.DiscoveryData.IsExplicit)
                            continue;

                        yield return optional;
                    }
                }
                else
                {
                    var test = GetTest(name);
                    yield return test;
                }

                // Each branch ends with yield break, so the later type checks never run for a
                // matched identifier.
                yield break;
            }

            var componentId = id as ComponentUniqueName;
            if (componentId != null)
            {
                foreach (var test in GetAllTestsForComponent(componentId))
                {
                    if ((keepExplicitTests == false) && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
                yield break;
            }

            var namespaceUri = id as UINamespace;
            if (namespaceUri != null)
            {
                var nsp = namespaceUri;
                var ns = nsp.Namespace;

                foreach (var test in AllTests)
                {
                    // An exact namespace match always counts. For a segment, any namespace
                    // starting with the string also matches, so "A.B" takes in "A.B.C".
                    if (((test.DiscoveryData.Namespace == ns) || (nsp.IsSegment && (ns != null) && (test.DiscoveryData.Namespace != null) && test.DiscoveryData.Namespace.StartsWith(ns))) &&
                        ((keepExplicitTests || (test.DiscoveryData.IsExplicit == false))))
                        yield return test;
                }
                yield break;
            }

            var categoryUri = id as UICategory;
            if (categoryUri != null)
            {
                var cat = categoryUri.Category;

                foreach (var test in AllTests)
                {
                    // A null category matches tests that have no categories at all.
                    var any = test.DiscoveryData.Categories.Contains(cat) || ((cat == null) && (test.DiscoveryData.Categories.Length == 0));

                    if (any && (keepExplicitTests || (test.DiscoveryData.IsExplicit == false)))
                        yield return test;
                }
            }
        }
    }
}
