/*
 * Builds a project, fixture and test tree by walking the levels from the top, and reuses the
 * project and fixture rows whenever a row with the expected id already exists. A fixture-level
 * test stops at the fixture level, so it corresponds to the fixture row itself. Only rows created
 * during the walk are reported in newOrUpdatedRows and passed to parent tracking.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class ProjectFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            TestTreeRow parentRow = null;
            int treeLevels = test.TestName.IsFixtureTest ? 2 : 3; // Fixtures are only two levels (project + fixture), tests are 3 (project + fixture + test)

            for (int treeLevel = 0; treeLevel < treeLevels; treeLevel++)
            {
                string rowId = getIdForRow(treeLevel, test);
                TestTreeRow row;

                // The short-circuit skips the lookup at the test level, so the test row is always
                // recreated and replaces its predecessor. Group rows are created only when they
                // are missing.
                if (treeLevel == 2 || (row = (TestTreeRow)rowSet.GetRowById(rowId)) == null)
                {
                    row = createRowForTreeLevel(treeLevel, test, parentRow, rowId);
                    rowSet.AddOrReplaceRow(row);
                    IdentifyPotentiallyChangedParents(row, potentiallyChangedParents);

                    newOrUpdatedRows.Add(row);
                }

                // Each level's row becomes the parent of the next. parentRow is null for the
                // project row.
                parentRow = row;
            }
        }

        protected override bool ProjectFailuresOnly => false;

        private string getIdForRow(int treeLevel, ModelTest test)
        {
            string rowId = null;

            switch (treeLevel)
            {
                // The project id is the component's unique name in lower case, matching the form
                // NamespaceSegmentBasedGroupingStrategy appends to its keys.
                case 0: rowId = test.ModelComponent.SnapshotComponent.UniqueName.ToString().ToLower(); break;
                case 1: rowId = test.TestName.TestFixtureName.UniqueId; break;
                default: rowId = test.TestName.UniqueId; break;
            }

            return rowId;
        }

        private TestTreeRow createRowForTreeLevel(int treeLevel, ModelTest test, TestTreeRow parentRow, string id)
        {
            switch (treeLevel)
            {
                case 0: return new ProjectRow(test.ModelComponent);
                // The fixture row is built from the fixture looked up by name rather than from the
                // current test, so a test and its fixture share one row.
                case 1: return new FixtureRow(DataStore.GetTest(test.TestName.TestFixtureName), parentRow, id, false);
                case 2: return new TestRow(test, parentRow, id, false);
                default: throw new ApplicationException("No mapping for tree level: " + treeLevel);
            }
        }

        public override string ToString()
        {
            return "Project, Fixture, Test";
        }
    }
}
