/*
 * Base for the grouping strategies, each of which fills a shared row set from the components and
 * tests. The helpers here create project, fixture and test rows, and the fixture and test helpers
 * look up existing ids first so those rows are not added twice.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public abstract class TestTreeGroupingStrategy
    {
        public abstract void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet);

        protected void CreateProjectTreeRows(IEnumerable<UIComponent> components, TestTreeRowSet rowSet, bool projectFailuresOnly)
        {
            // With the flag set, only components with a failed build, or with a snapshot that
            // reports load errors, get a project row. A null snapshot counts as having no load
            // errors.
            if (projectFailuresOnly)
                components = components.Where(d => d.HasFailedBuild || (d.SnapshotComponent != null && d.SnapshotComponent.LoadErrors.Count > 0));

            foreach (UIComponent component in components)
                CreateProjectRow(rowSet, component);
        }

        protected NCrunch.VSAddIn.UI.TestTree.TreeNodes.TestTreeRow CreateProjectRow(TestTreeRowSet rowSet, UIComponent component)
        {
            var newRow = new ProjectRow(component);
            rowSet.AddRow(newRow);
            return newRow;
        }

        protected NCrunch.VSAddIn.UI.TestTree.TreeNodes.TestTreeRow EnsureFixtureRowExists(UITest test, NCrunch.VSAddIn.UI.TestTree.TreeNodes.TestTreeRow parentRow, TestTreeRowSet rowSet)
        {
            var testFixture = test.TestName.TestFixtureName.UniqueId;
            var existingFixtureRow = rowSet.ExistingRowsById.TryGet(testFixture);
            // The fixture row is keyed by fixture id alone, so the first test of a fixture decides
            // its parent and later tests of that fixture reuse the row.
            if (existingFixtureRow == null)
            {
                existingFixtureRow = new FixtureRow(test, parentRow, testFixture, true);
                rowSet.AddRow(existingFixtureRow);
            }
            return existingFixtureRow;
        }

        protected void CreateTestRow(UITest test, NCrunch.VSAddIn.UI.TestTree.TreeNodes.TestTreeRow parentRow, TestTreeRowSet rowSet)
        {
            var testId = test.TestName.UniqueId;
            var existingTestRow = rowSet.ExistingRowsById.TryGet(testId);
            if (existingTestRow == null)
            {
                var testRow = new TestRow(test, parentRow, testId, false);
                rowSet.AddRow(testRow);
            }
        }
    }
}
