/*
 * Resolves a UI item (a test name, component name, namespace or category) into the tests it
 * covers, yielding them lazily as the caller enumerates. Test and component names go through the
 * GetTest, GetAllTestsForFixture and GetAllTestsForComponent lookups, while namespaces and
 * categories scan AllTests. Explicit tests are dropped unless includeExplicitTests is set, except
 * for tests returned directly by name.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// Items of any other type yield nothing.
        /// </summary>
        public IEnumerable<ModelTest> GetTestsForItem( object item, bool includeFixtureTest, bool includeExplicitTests )
        {
            if ( item is TestName )
            {
                var testName = (TestName)item;

                // A fixture name expands to the fixture itself, when requested, followed by its
                // tests. A plain test name yields just that test, even if it is explicit.
                if ( testName.IsFixtureTest )
                {
                    if ( includeFixtureTest )
                        yield return GetTest( testName );

                    foreach ( var test in GetAllTestsForFixture( testName ) )
                    {
                        if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                            yield return test;
                    }
                }
                else
                {
                    yield return GetTest( testName );
                }
            }
            else if ( item is ComponentUniqueName )
            {
                var componentName = (ComponentUniqueName)item;

                foreach ( var test in GetAllTestsForComponent( componentName ) )
                {
                    if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                        yield return test;
                }
            }
            else if ( item is UINamespace )
            {
                var uiNamespace = (UINamespace)item;
                var namespaceName = uiNamespace.Namespace;

                foreach ( var test in AllTests )
                {
                    var testNamespace = test.DiscoveryData.Namespace;

                    // Namespaces match exactly or, for a segment, by prefix. Segment "A.B" matches
                    // "A.B.C" and also "A.BC", since StartsWith checks no dot boundary.
                    var matches = testNamespace == namespaceName
                                  || ( uiNamespace.IsSegment && namespaceName != null && testNamespace != null && testNamespace.StartsWith( namespaceName ) );

                    if ( matches && ( includeExplicitTests || !test.DiscoveryData.IsExplicit ) )
                        yield return test;
                }
            }
            else if ( item is UICategory )
            {
                var category = ( (UICategory)item ).Category;

                foreach ( var test in AllTests )
                {
                    var categories = test.DiscoveryData.Categories;

                    // A null category matches tests with an empty category list, as well as any
                    // list that contains null.
                    var matches = categories.Contains( category )
                                  || ( category == null && categories.Length == 0 );

                    if ( matches && ( includeExplicitTests || !test.DiscoveryData.IsExplicit ) )
                        yield return test;
                }
            }
        }
    }
}
