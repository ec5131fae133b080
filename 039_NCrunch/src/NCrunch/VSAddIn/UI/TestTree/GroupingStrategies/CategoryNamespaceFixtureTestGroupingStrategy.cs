/*
 * Builds the test tree as category, then namespace, then fixture, then test rows. Each ordinary
 * test is placed once under every one of its categories, or under a single "<Uncategorized>" row
 * when it has none. Fixture-level tests get no rows of their own and only supply the data for
 * their tests' fixture rows. Category, namespace and fixture rows are reused by id through the row
 * set, while test rows are created fresh for each category a test appears in.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class CategoryNamespaceFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override string ToString()
        {
            return "Category-Namespace-Fixture-Test";
        }

        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            CreateProjectTreeRows(components, rowSet, true);

            // Fixture tests are keyed by their name so that each ordinary test can find its
            // fixture's data through TestFixtureName.
            var fixtureRowLookup = tests
                .Where(t => t.TestName.IsFixtureTest)
                .ToDictionaryDiscardingDuplicates(t => t.TestName, t => t);

            foreach (var test in tests.Where(t => !t.TestName.IsFixtureTest))
            {
                if (test.DiscoveryData.Categories.Length == 0)
                    AddTestOfCategory(test, fixtureRowLookup.TryGet(test.TestName.TestFixtureName), null, "<Uncategorized>", rowSet);
                else
                    for (int i = 0; i < test.DiscoveryData.Categories.Length; i++)
                    {
                        var category = test.DiscoveryData.Categories[i];
                        AddTestOfCategory(test, fixtureRowLookup.TryGet(test.TestName.TestFixtureName), category, category, rowSet);
                    }
            }
        }

        private void AddTestOfCategory(UITest testData, UITest fixtureData, string categoryName, string categoryDisplayName, TestTreeRowSet rowSet)
        {
            var categoryRow = this.AddCategoryRow(categoryDisplayName, categoryName, rowSet);
            var namespaceRow = this.AddNamespaceRow(testData, categoryRow, rowSet);
            // When no fixture test was found for this test, the test itself supplies the data for
            // the fixture row.
            var fixtureRow = this.AddFixtureRow(fixtureData ?? testData, namespaceRow, rowSet, categoryName);

            this.AddTestRow(testData, fixtureRow, rowSet, categoryName);
        }

        private TestTreeRow AddCategoryRow(string categoryDisplayName, string categoryName, TestTreeRowSet rowSet)
        {
            // Category rows use the display name as their id, so all uncategorized tests share the
            // one "<Uncategorized>" row.
            var existingRow = rowSet.ExistingRowsById.TryGet(categoryDisplayName) as TestTreeRow;
            if (existingRow == null)
            {
                existingRow = new CategoryRow(categoryDisplayName, categoryName, categoryDisplayName);
                rowSet.AddRow(existingRow);
            }

            return existingRow;
        }

        private TestTreeRow AddNamespaceRow(UITest testData, TestTreeRow parentRow, TestTreeRowSet rowSet)
        {
            // Scoping the id by the category row's id gives each category its own copy of a
            // namespace; for example, namespace "A.B" under category "Fast" gets the id
            // "A.B@Fast".
            var id = testData.DiscoveryData.Namespace + "@" + parentRow.Id;
            var existingRow = rowSet.ExistingRowsById.TryGet(id) as TestTreeRow;
            if (existingRow == null)
            {
                existingRow = new NamespaceRow((testData.DiscoveryData.Namespace ?? "<Global>"), testData.DiscoveryData.Namespace, parentRow, testData.UIComponent, false, id);
                rowSet.AddRow(existingRow);
            }

            return existingRow;
        }

        private TestTreeRow AddFixtureRow(UITest fixtureData, TestTreeRow parentRow, TestTreeRowSet rowSet, string categoryName)
        {
            // The id combines the fixture and the category but not the namespace, so a fixture
            // appears once per category.
            var id = fixtureData.TestName.TestFixtureName.UniqueId + "@" + categoryName;
            var existingRow = rowSet.ExistingRowsById.TryGet(id) as TestTreeRow;
            if (existingRow == null)
            {
                existingRow = new FixtureRow(fixtureData, parentRow, id, true);
                rowSet.AddRow(existingRow);
            }

            return existingRow;
        }

        private void AddTestRow(UITest testData, TestTreeRow parentRow, TestTreeRowSet rowSet, string categoryName)
        {
            // Test rows are added without a lookup, giving one row for each category the test
            // carries.
            var id = testData.TestName.UniqueId + "@" + categoryName;
            var testRow = new TestRow(testData, parentRow, id, false);
            rowSet.AddRow(testRow);
        }
    }
}
