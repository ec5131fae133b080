/*
 * Lazily yields the tests under a test-tree node, choosing the rule by the node's runtime type:
 * test or fixture, component, namespace or category. Explicit tests are left out unless
 * p_includeHidden is set, and any other node type yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Mutation;
using nCrunch.Common.Telemetry;
using nCrunch.Compiler;
using nCrunch.Contracts.Execution;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        public IEnumerable<ModelTest> DescendantsOf( IUITreeNode p_node, bool p_includeFixture, bool p_includeHidden )
        {
            if ( p_node is TestName valueName )
            {
                // A non-fixture test yields only itself, even when it is explicit and
                // p_includeHidden is false.
                if ( valueName.IsFixtureTest )
                {
                    // p_includeFixture is read only here and is ignored for every other node kind.
                    if ( p_includeFixture )
                        yield return GetTest( valueName );

                    foreach ( var child in GetAllTestsForFixture( valueName ) )
                    {
                        if ( p_includeHidden || !child.DiscoveryData.IsExplicit )
                            yield return child;
                    }
                }
                else
                    yield return GetTest( valueName );
            }
            else if ( p_node is ComponentUniqueName name )
            {
                foreach ( var child in GetAllTestsForComponent( name ) )
                {
                    if ( p_includeHidden || !child.DiscoveryData.IsExplicit )
                        yield return child;
                }
            }
            else if ( p_node is UINamespace node )
            {
                var @namespace = node.Namespace;

                foreach ( var test in AllTests )
                {
                    // Keeps a test whose namespace equals the node's, or, when the node is a
                    // segment, one whose namespace begins with it; segment A.B keeps tests in
                    // A.B.C.
                    if ( ( ( test.DiscoveryData.Namespace != @namespace ) && ( !node.IsSegment || ( @namespace == null ) || ( test.DiscoveryData.Namespace == null ) || !test.DiscoveryData.Namespace.StartsWith( @namespace ) ) ) || ( !p_includeHidden && test.DiscoveryData.IsExplicit ) )
                        continue;

                    yield return test;
                }
            }
            else if ( p_node is UICategory category )
                foreach ( var descendant in AllTests )
                {
                    // A test passes if it carries the node's category, or if the node's category
                    // is null and the test has no categories, so a null category gathers the
                    // uncategorized tests.
                    if ( !descendant.DiscoveryData.Categories.Contains( category.Category ) && ( category.Category != null || descendant.DiscoveryData.Categories.Length != 0 ) || ( !p_includeHidden && descendant.DiscoveryData.IsExplicit ) )
                        continue;

                    yield return descendant;
                }
        }
    }
}
