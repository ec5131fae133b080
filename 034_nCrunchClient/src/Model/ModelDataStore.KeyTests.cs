/*
 * Expands a model key into the tests it covers, yielding them lazily as the caller enumerates.
 * Test names, component names, UI namespaces and UI categories each have their own branch, and any
 * other key yields nothing. Explicit tests are skipped unless includeExplicitTests is set, except
 * where a single test or the fixture test itself is named.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Stubs;
using nCrunch.Core;
using nCrunch.Core.DataTransport;
using nCrunch.Core.Persistence;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        private IEnumerable<ModelTest> ForKey(IModelKey key, bool includeFixtureTest, bool includeExplicitTests = false)
        {
            if (key is TestName tn)
            {
                if (tn.IsFixtureTest)
                {
                    // The fixture's own entry is yielded first, only on request, and the explicit
                    // filter does not apply to it.
                    if (includeFixtureTest)
                        yield return GetTest(tn);

                    foreach (var test in GetAllTestsForFixture(tn))
                    {
                        if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }
                }
                else
                {
                    // A non-fixture test name yields its one test, whether or not it is explicit.
                    yield return GetTest(tn);
                }
            }
            else if (key is ComponentUniqueName cun)
            {
                foreach (var test in GetAllTestsForComponent(cun))
                {
                    if (!includeExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }
            }
            else if (key is UINamespace ns)
            {
                var segment = ns.IsSegment;
                var @namespace = ns.Namespace;

                foreach (var t in AllTests)
                {
                    // A test is kept on an exact namespace match. For a segment, it is also kept
                    // when both namespaces are non-null and the test's namespace starts with the
                    // key's, so segment "A.B" takes a test in "A.B.C".
                    if ((t.DiscoveryData.Namespace != @namespace && (!segment || @namespace == null || t.DiscoveryData.Namespace == null || !t.DiscoveryData.Namespace.StartsWith(@namespace))) || (!includeExplicitTests && t.DiscoveryData.IsExplicit))
                        continue;

                    yield return t;
                }
            }
            else if (key is UICategory cat)
            {
                var @namespace = cat.Category;

                foreach (var t in AllTests)
                {
                    // A test is kept when its categories contain the key's category. A null
                    // category instead takes tests that have no categories at all.
                    if (!t.DiscoveryData.Categories.Contains(@namespace) && (@namespace != null || t.DiscoveryData.Categories.Length != 0) ||
                        (!includeExplicitTests && t.DiscoveryData.IsExplicit))
                        continue;

                    yield return t;
                }
            }
        }

    }
}
