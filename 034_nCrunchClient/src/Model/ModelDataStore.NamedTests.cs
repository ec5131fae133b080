/*
 * Resolves a name object to the tests it stands for, choosing a branch by its runtime type:
 * TestName, ComponentUniqueName, UINamespace or UICategory. Tests are yielded lazily. Explicit
 * tests are skipped unless includeExplicitTests is set, but a single TestName lookup and a
 * fixture's own test bypass that filter. A name of any other type, or null, yields nothing.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        private IEnumerable<ModelTest> EnumerateAllTestsWithName(object name, bool includeFixtureTest, bool includeExplicitTests = false)
        {
            var typeName = name as TestName;
            if (typeName != null)
            {
                if (typeName.IsFixtureTest)
                {
                    // The fixture's own test comes first, and only when includeFixtureTest is set.
                    // The tests under the fixture follow.
                    if (includeFixtureTest)
                        yield return GetTest(typeName);

                    foreach (var t in GetAllTestsForFixture(typeName))
                    {
                        if (includeExplicitTests == false && t.DiscoveryData.IsExplicit)
                            continue;

                        yield return t;
                    }
                    yield break;
                }

                yield return GetTest(typeName);
                yield break;
            }

            var component = name as ComponentUniqueName;
            if (component != null)
            {
                foreach (var t in GetAllTestsForComponent(component))
                {
                    if (includeExplicitTests == false && t.DiscoveryData.IsExplicit)
                        continue;

                    yield return t;
                }
                yield break;
            }

            var namespaceName = name as UINamespace;
            if (namespaceName != null)
            {
                var segment = namespaceName.Namespace;
                foreach (var t in AllTests)
                {
                    // A test matches when its namespace equals the given one, or, for a segment,
                    // when it starts with it as a plain string prefix. For example, segment "A"
                    // takes "A" and "A.B". A null namespace matches only tests whose namespace is
                    // also null.
                    if (t.DiscoveryData.Namespace != segment && (!namespaceName.IsSegment || segment == null || t.DiscoveryData.Namespace == null || !t.DiscoveryData.Namespace.StartsWith(segment)))
                        continue;

                    if (includeExplicitTests == false && t.DiscoveryData.IsExplicit)
                        continue;

                    yield return t;
                }
                yield break;
            }

            var categoryName = name as UICategory;
            if (categoryName != null)
            {
                var category = categoryName.Category;
                foreach (var t in AllTests)
                {
                    // A null category matches tests with an empty category list, as well as any
                    // test whose categories contain null.
                    if (!t.DiscoveryData.Categories.Contains(category) && !(category == null && t.DiscoveryData.Categories.Length == 0))
                        continue;

                    if (includeExplicitTests == false && t.DiscoveryData.IsExplicit)
                        continue;

                    yield return t;
                }
            }
        }
    }
}
