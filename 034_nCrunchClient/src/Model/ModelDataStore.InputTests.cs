using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model.ChangeWatcher;
using nCrunch.Client.Model.ClientSide;
using nCrunch.Client.Model.Messages;
using nCrunch.Client.Model.OperationState;
using nCrunch.Client.Model.TestResultForms;
using nCrunch.Client.Model.UserSettingsDictionary;
using nCrunch.Client.Remoting;
using nCrunch.Common;
using nCrunch.Compiler.ProductInfo;
using nCrunch.Remoting.Messages;
using nCrunch.Core.Common.Utility;
using nCrunch.Core.Remoting.ServiceHost;
using nCrunch.Client.UI.MainWindowModel;
using nCrunch.Client.UI.MainWindowModel.FileDisplay;
using nCrunch.Client.UI.MainWindowModel.FileDisplay.CodeExplorer;
using nCrunch.Client.UI.MainWindowModel.FileDisplay.CodeExplorer.TestExplorerFilters;

namespace nCrunch.Client.Model
{
    /// <summary>
    /// Stores the data for the model.
    /// </summary>
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// Gets the tests associated with the input provided (a test name, a component, a namespace or a category).
        /// Explicit tests found through a fixture, component, namespace or category are only returned when
        /// <paramref name="includeExplicitTests"/> is set.
        /// </summary>
        /// <param name="input">The test name, component name, namespace or category to get the tests for.</param>
        /// <param name="includeFixtureTest">Whether the fixture's own test is returned before the tests of the fixture.</param>
        /// <param name="includeExplicitTests">Whether explicit tests are returned.</param>
        /// <returns></returns>
        public IEnumerable<ModelTest> GetTests(object input, bool includeFixtureTest, bool includeExplicitTests)
        {
            if (input is TestName)
            {
                if (((TestName)input).IsFixtureTest)
                {
                    if (includeFixtureTest)
                    {
                        // The fixture's own entry comes first and is not filtered by
                        // includeExplicitTests.
                        yield return GetTest((TestName) input);
                    }
                    foreach (var test in GetAllTestsForFixture((TestName) input))
                    {
                        if (includeExplicitTests || !test.DiscoveryData.IsExplicit)
                        {
                            yield return test;
                        }
                    }
                }
                else
                {
                    // A single non-fixture test is returned even when explicit, because the
                    // explicit filter applies only to tests found through a group.
                    yield return GetTest((TestName) input);
                }
            }
            else if (input is ComponentUniqueName)
            {
                foreach (var test in GetAllTestsForComponent((ComponentUniqueName) input))
                {
                    if (includeExplicitTests || !test.DiscoveryData.IsExplicit)
                    {
                        yield return test;
                    }
                }
            }
            else if (input is UINamespace)
            {
                var ns = (UINamespace) input;
                var @namespace = ns.Namespace;
                // Namespace and category lookups scan every test, so their cost grows with the
                // whole test count.
                foreach(var test in AllTests)
                {
                    // With IsSegment, a test matches any namespace starting with this text as a
                    // plain string prefix, so "A.B" also matches "A.BC". Without it, only an exact
                    // namespace matches, and a null namespace matches tests that have none.
                    if ((test.DiscoveryData.Namespace == @namespace || ns.IsSegment && @namespace != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith(@namespace))
                        && (includeExplicitTests || !test.DiscoveryData.IsExplicit))
                    {
                        yield return test;
                    }
                }
            }
            else if (input is UICategory)
            {
                var category = ((UICategory)input).Category;
                foreach (var test in AllTests)
                {
                    // A null category picks tests with no categories at all, since Contains(null)
                    // alone would not find them.
                    if ((test.DiscoveryData.Categories.Contains(category) || (category == null && test.DiscoveryData.Categories.Length == 0))
                        && (includeExplicitTests || !test.DiscoveryData.IsExplicit))
                    {
                        yield return test;
                    }
                }
            }
        }
    }
}
