/*
 * Shows tests as a flat list: every test becomes a root-level row keyed by its unique id, and
 * updating a test replaces that row.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.TestExecution;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class TestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override string ToString()
        {
            return "Test";
        }

        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            // With no parent there are no group rows to create, so potentiallyChangedParents is
            // left untouched.
            TestRow row = new TestRow(test, null, test.TestName.UniqueId, true);
            rowSet.AddOrReplaceRow(row);
            newOrUpdatedRows.Add(row);
        }

        protected override bool ProjectFailuresOnly => true;
    }
}
