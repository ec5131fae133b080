/*
 * Lazily maps a UI tree item (a test name, component, namespace or category) to the tests it
 * covers, reading the store's collections only as the caller enumerates, and yields nothing for
 * any other item type.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public partial class UIDataStore : IUIDataStore
    {
        private IEnumerable<UITest> GetTestsForItem(object item, bool includeFixture)
        {
            if (item is TestName)
            {
                TestName testName = (TestName)item;
                if (testName.IsFixtureTest)
                {
                    // A fixture yields its own entry first only when includeFixture is set,
                    // followed by every test belonging to that fixture.
                    if (includeFixture)
                    {
                        yield return this.GetTest(testName);
                    }
                    foreach (UITest test in this.GetAllTestsForFixture(testName))
                    {
                        yield return test;
                    }
                }
                else
                {
                    yield return this.GetTest(testName);
                }
            }
            else if (item is UIComponent)
            {
                UIComponent component = (UIComponent)item;
                foreach (UITest test in this.GetAllTestsForComponent(component))
                {
                    yield return test;
                }
            }
            else if (item is UINamespace)
            {
                UINamespace uiNamespace = (UINamespace)item;
                string ns = uiNamespace.Namespace;
                foreach (var test in this.AllTests)
                {
                    // An exact namespace match always counts; a segment node also takes nested
                    // namespaces by prefix, so "A.B" matches "A.B.C", with null checks guarding
                    // StartsWith.
                    if (test.DiscoveryData.Namespace == ns || (uiNamespace.IsSegment && ns != null && test.DiscoveryData.Namespace != null && test.DiscoveryData.Namespace.StartsWith(ns)))
                    {
                        yield return test;
                    }
                }
            }
            else if (item is UICategory)
            {
                string category = ((UICategory)item).Category;
                foreach (var test in this.AllTests)
                {
                    // A null category stands for uncategorized, so it also matches tests whose
                    // category list is empty.
                    if (test.DiscoveryData.Categories.Contains(category) || (category == null && test.DiscoveryData.Categories.Length == 0))
                    {
                        yield return test;
                    }
                }
            }
        }
    }
}
