/*
 * Builds a three-level tree of project, fixture and test rows by walking each test down the
 * levels. At each level it looks up the row by id in the row set and creates it only when it is
 * missing, and the found or created row becomes the parent for the next level. Fixture-level tests
 * walk only two levels, so they end at their fixture row.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class ProjectFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            CreateProjectTreeRows(components, rowSet, false);

            foreach (var test in tests)
                createOrAssociateTestRows(test, rowSet);
        }

        private void createOrAssociateTestRows(UITest test, TestTreeRowSet rowSet)
        {
            TestTreeRow parentRow = null;
            // For example, a fixture test uses levels 0 and 1 (project and fixture), while an
            // ordinary test also reaches level 2 for its own row.
            var levelCount = test.TestName.IsFixtureTest ? 2 : 3;
            for (int i = 0; i < levelCount; i++)
            {
                var id = getRowIdentityForLevel(i, test);
                var existingRow = rowSet.ExistingRowsById.TryGet(id) as TestTreeRow;
                if (existingRow == null)
                {
                    existingRow = createRowForLevel(i, test, parentRow, id);
                    rowSet.AddRow(existingRow);
                }
                parentRow = existingRow;
            }
        }

        private static string getRowIdentityForLevel(int level, UITest test)
        {
            switch (level)
            {
                case 0:
                    return test.UIComponent.SnapshotComponent.UniqueName.ToString();
                case 1:
                    // Two tests with the same fixture unique id share one fixture row, placed
                    // under whichever project reached it first.
                    return test.TestName.TestFixtureName.UniqueId;
                default:
                    return test.TestName.UniqueId;
            }
        }

        private static TestTreeRow createRowForLevel(int level, UITest test, TestTreeRow parent, string rowId)
        {
            switch (level)
            {
                case 0:
                    // The project row is built from the component alone; the id it was looked up
                    // by is the component's unique name.
                    return new ProjectRow(test.UIComponent);
                case 1:
                    return new FixtureRow(test, parent, rowId, false);
                case 2:
                    return new TestRow(test, parent, rowId, false);
                default:
                    // Since levelCount is at most 3, this is reached only if the level bounds
                    // change.
                    throw new ApplicationException("Level not valid for test tree hierarchy: " + level);
            }
        }

        public override string ToString()
        {
            return "Project-Fixture-Test";
        }
    }
}
