/*
 * Builds a four-level tree of category, namespace, fixture and test rows, and gives a test with
 * several categories a separate chain of rows under each category. Uncategorised tests go under a
 * "(no category)" group. Fixture and test row ids join the item's unique id and the category with
 * '\0', so the same fixture or test has one distinct row per category. Removal and change tracking
 * rebuild those ids from category lists to find the rows again. AddOrUpdateTest first strips rows
 * filed under a changed set of old categories, then files the test under its current ones.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class CategoryNamespaceFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        /// <summary>
        /// Serves as both the label and the row id of the category group for tests with no
        /// categories; the category value itself stays null.
        /// </summary>
        private const string _noCategory = "(no category)";

        public override string ToString()
        {
            return "Category, Namespace, Fixture, Test";
        }

        protected override bool ProjectFailuresOnly => true;

        /// <summary>
        /// When previousTestDiscoveryData is null there are no earlier rows to clean up. When the
        /// category list is unchanged, the rows get the same ids again and AddOrReplaceRow swaps
        /// them in place. Every row produced is appended to newOrUpdatedRows.
        /// </summary>
        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            // Fixture-level tests get no row of their own here; the fixture row is built while
            // adding each child test, from the fixture fetched out of DataStore.
            if (!test.TestName.IsFixtureTest)
            {
                // Remove the test if its categories have changed
                if ((previousTestDiscoveryData != null) && !previousTestDiscoveryData.Categories.IsIdenticalTo(test.DiscoveryData.Categories))
                    RemoveTest(test.TestName, previousTestDiscoveryData, rowSet, filter, potentiallyChangedParents);

                // Add the new category (or no category)
                if (test.DiscoveryData.Categories.Length == 0)
                    newOrUpdatedRows.Add(addTestWithCategory(test, DataStore.GetTest(test.TestName.TestFixtureName), null, _noCategory, rowSet, potentiallyChangedParents));
                else
                {
                    // Each category adds a complete category, namespace, fixture and test chain. A
                    // test in n categories therefore shows up n times.
                    for (int i = 0; i < test.DiscoveryData.Categories.Length; i++)
                    {
                        string category = test.DiscoveryData.Categories[i];
                        // For categories ["Fast", "Db"], this adds two test rows, "<test
                        // id>\0Fast" and "<test id>\0Db", each sitting under its own category row.
                        newOrUpdatedRows.Add(addTestWithCategory(test, DataStore.GetTest(test.TestName.TestFixtureName), category, category, rowSet, potentiallyChangedParents));
                    }
                }
            }
        }

        /// <summary>
        /// A change to a fixture touches every copy of its row, one per category used by its child
        /// tests, so each copy and its ancestors are marked.
        /// </summary>
        public override void IdentifyPotentiallyChangedRowsForFixture(ModelTest fixture, TreeGridRowCollection rowSet, HashSet<TestTreeRow> potentiallyChangedParents)
        {
            string[] relevantCategories = getAllCategoriesForChildTestsUnderFixture(fixture);

            if (relevantCategories.Length == 0)
            {
                // With no child categories, only the uncategorised copy of the fixture row,
                // "<fixture id>\0", can exist.
                identifyPotentiallyChangedRowsForFixtureCategory(fixture, rowSet, potentiallyChangedParents, null);
                return;
            }

            // Uncategorised children may sit beside categorised ones, so the null-category row is
            // visited as well.
            identifyPotentiallyChangedRowsForFixtureCategory(fixture, rowSet, potentiallyChangedParents, null);
            // Distinct categories from getAllCategoriesForChildTestsUnderFixture mean each fixture
            // row copy is visited once.
            foreach (string category in relevantCategories)
                identifyPotentiallyChangedRowsForFixtureCategory(fixture, rowSet, potentiallyChangedParents, category);
        }

        private string[] getAllCategoriesForChildTestsUnderFixture(ModelTest fixture)
        {
            // Flattens the category lists of every test under the fixture and drops duplicates. A
            // fixture whose tests carry no categories yields an empty array.
            var categories = ServiceLocator
                .Get<IModelDataStore>()
                .GetAllTestsForFixture(fixture.TestName)
                .SelectMany(c => c.DiscoveryData.Categories)
                .Distinct();

            return categories.ToArray();
        }

        private void identifyPotentiallyChangedRowsForFixtureCategory(ModelTest fixture, TreeGridRowCollection rowSet, HashSet<TestTreeRow> potentiallyChangedParents, string category)
        {
            // Locate the fixture row for the category - if it doesn't exist, we don't need to worry as we won't have to make any updates here
            TestTreeRow fixtureRow = (TestTreeRow)rowSet.GetRowById(getTestRowId(fixture.TestName, category));
            if (fixtureRow != null)
            {
                // This row and all parents are potentially changed
                potentiallyChangedParents.Add(fixtureRow);
                // Marking the fixture row alone would leave the namespace and category rows above
                // it stale, so its parents are marked as well.
                IdentifyPotentiallyChangedParents(fixtureRow, potentiallyChangedParents);
            }
        }

        /// <summary>
        /// Uses the old discovery data, so the rows are found under the ids they were created with.
        /// With an empty category list, the null category gives ids of the form "&lt;test
        /// id&gt;\0".
        /// </summary>
        public override void RemoveTest(TestName testName, TestDiscoveryData testDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents)
        {
            // Remove the test already in the tree row from the row set.  We don't have to pay attention to the actual categories that
            // the test "has now", only the categories it "had" before so we know which tree nodes reference it

            if (testDiscoveryData.Categories.Length == 0)
                removeTestWithCategory(testName, rowSet, filter, potentiallyChangedParents, null);
            else
            {
                foreach (string category in testDiscoveryData.Categories)
                    removeTestWithCategory(testName, rowSet, filter, potentiallyChangedParents, category);
            }
        }

        private void removeTestWithCategory(TestName testName, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, string category)
        {
            // Finding no row is a no-op, so a category that never produced a row is simply
            // skipped.
            TreeGridRow existingRow = rowSet.GetRowById(getTestRowId(testName, category));

            if (existingRow != null)
            {
                RemoveRow((TestTreeRow)existingRow, rowSet, filter, potentiallyChangedParents);
            }
        }

        /// <summary>
        /// category is null for uncategorised tests while categoryName is "(no category)". The null
        /// is what goes into the fixture and test ids, so those match the ids that removal
        /// rebuilds. When DataStore has no fixture, the test itself stands in for the fixture row's
        /// source.
        /// </summary>
        private TestRow addTestWithCategory(ModelTest test, ModelTest fixture, string category, string categoryName, TreeGridRowCollection rowSet, HashSet<TestTreeRow> potentiallyChangedParents)
        {
            // Category group level - create the row if it doesn't already exist
            TestTreeRow categoryRow = createCategoryRow(categoryName, category, rowSet);

            // Namespace group level - create the namespace row if it doesn't already exist
            TestTreeRow namespaceRow = createNamespaceRow(test, categoryRow, category, rowSet);

            // Fixture level - create the fixture row if it doesn't already exist
            TestTreeRow fixtureRow = createFixtureRow(fixture ?? test, namespaceRow, rowSet, category);

            // Add the test row
            return createTestRow(test, fixtureRow, rowSet, category, potentiallyChangedParents);
        }

        private TestTreeRow createCategoryRow(string categoryName, string category, TreeGridRowCollection rowSet)
        {
            // Category rows are keyed only by their display name, so one row is shared by every
            // test in that category.
            TestTreeRow row = (TestTreeRow)rowSet.GetRowById(categoryName);
            if (row == null)
            {
                row = new CategoryRow(categoryName, category, categoryName);
                rowSet.AddOrReplaceRow(row);
            }
            return row;
        }

        private TestTreeRow createNamespaceRow(ModelTest test, TestTreeRow parentRow, string category, TreeGridRowCollection rowSet)
        {
            // Adding the category row's id to the key keeps namespace rows apart per category. A
            // null namespace concatenates as an empty string, which gives an id that starts with
            // '\0'.
            string rowId = test.DiscoveryData.Namespace + '\0' + parentRow.Id;
            TestTreeRow namespaceRow = (TestTreeRow)rowSet.GetRowById(rowId);

            if (namespaceRow == null)
            {
                namespaceRow = new NamespaceRow((test.DiscoveryData.Namespace ?? "(no namespace)"), test.DiscoveryData.Namespace, parentRow, ComponentUniqueName.Empty, category, false, rowId);
                rowSet.AddOrReplaceRow(namespaceRow);
            }

            return namespaceRow;
        }

        private TestTreeRow createFixtureRow(ModelTest test, TestTreeRow parentRow, TreeGridRowCollection rowSet, string category)
        {
            // Example: a fixture in category "Db" gets "<fixture id>\0Db"; with a null category
            // the id is "<fixture id>\0". This must match getTestRowId's format because
            // identifyPotentiallyChangedRowsForFixtureCategory looks fixture rows up through it.
            string rowId = test.TestName.TestFixtureName.UniqueId + '\0' + category;
            TestTreeRow fixtureRow = (TestTreeRow)rowSet.GetRowById(rowId);

            if (fixtureRow == null)
            {
                fixtureRow = new FixtureRow(test, parentRow, rowId, true);
                rowSet.AddOrReplaceRow(fixtureRow);
            }

            return fixtureRow;
        }

        private string getTestRowId(TestName testName, string category)
        {
            return testName.UniqueId + '\0' + category;
        }

        /// <summary>
        /// Unlike the group levels, the test row is always rebuilt and replaces any row with the
        /// same id, so its contents reflect the latest ModelTest.
        /// </summary>
        private TestRow createTestRow(ModelTest test, TestTreeRow parentRow, TreeGridRowCollection rowSet, string category, HashSet<TestTreeRow> potentiallyChangedParents)
        {
            string rowId = getTestRowId(test.TestName, category);
            var row = new TestRow(test, parentRow, rowId, false);

            rowSet.AddOrReplaceRow(row);
            // Only the test row triggers parent tracking; newly created group rows above it are
            // reached through this call.
            IdentifyPotentiallyChangedParents(row, potentiallyChangedParents);

            return row;
        }
    }
}
