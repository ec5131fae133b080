/*
 * Lists each non-fixture test as a top-level row with no parent and no namespace or fixture
 * grouping. Project rows are added only for components whose build failed or which have load
 * errors.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class TestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override string ToString()
        {
            return "Test";
        }

        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            CreateProjectTreeRows(components, rowSet, true);

            foreach (var test in tests.Where(d => !d.TestName.IsFixtureTest))
            {
                rowSet.AddRow(new TestRow(test, null, test.TestName.UniqueId, true));
            }
        }
    }
}
