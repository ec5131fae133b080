/*
 * Expands a selected model node into the tests it stands for, so callers can act on a fixture, a
 * single test, a component, a namespace or a category at once. The method is a lazy iterator, so
 * nothing is looked up until the caller enumerates the result. Fixtures and components use their
 * own lookups, while namespaces and categories scan AllTests. Node kinds that no case matches
 * yield no tests.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using nCrunch.Client.Model.ChangeTracking;
using nCrunch.Client.Model.History;
using nCrunch.Client.Model.Persistence;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.ProjectItems.TrackingChanges;
using nCrunch.TestExecution;

// ReSharper disable AccessToModifiedClosure

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// Only the fixture, component, namespace and category cases apply the explicit filter; a
        /// directly selected single test, and a fixture's own test, are yielded whether they are
        /// explicit or not.
        /// </summary>
        private IEnumerable<ModelTest> GetCandidateTests( IModelNode node, bool includeFixtureTest, bool includeExplicitTests )
        {
            switch ( node )
            {
                // This guarded case must stay ahead of the plain TestName case, because the switch
                // takes the first matching case and a fixture would otherwise yield only itself.
                case TestName testName when testName.IsFixtureTest:
                    if ( includeFixtureTest )
                    {
                        yield return GetTest( testName );
                    }

                    foreach ( var test in GetAllTestsForFixture( testName ) )
                    {
                        if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                        {
                            yield return test;
                        }
                    }

                    break;

                case TestName testName:
                    yield return GetTest( testName );
                    
                    break;

                case ComponentUniqueName componentUniqueName:
                    foreach ( var test in GetAllTestsForComponent( componentUniqueName ) )
                    {
                        if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                        {
                            yield return test;
                        }
                    }
                    break;
                
                case UINamespace uiNamespace:
                    var selectedNamespace = uiNamespace.Namespace;

                    foreach ( var test in AllTests )
                    {
                        // An exact match also lets a null namespace select tests that have no
                        // namespace. A segment also takes deeper namespaces by string prefix, so
                        // selecting A.B picks up tests in A.B.C.
                        if ( test.DiscoveryData.Namespace == selectedNamespace || 
                             uiNamespace.IsSegment && selectedNamespace != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith( selectedNamespace ) )
                        {
                            if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                            {
                                yield return test;
                            }
                        }

                    }
                    break;
                
                case UICategory uiCategory:
                    var selectedCategory = uiCategory.Category;

                    foreach ( var test in AllTests )
                    {
                        // A null category selects the uncategorized tests, which are those whose
                        // category array is empty.
                        if ( test.DiscoveryData.Categories.Contains( selectedCategory ) || selectedCategory == null && test.DiscoveryData.Categories.Length == 0 )
                        {
                            if ( includeExplicitTests || !test.DiscoveryData.IsExplicit )
                            {
                                yield return test;
                            }
                        }
                    }
                    break;
            }
        }
    }
}
