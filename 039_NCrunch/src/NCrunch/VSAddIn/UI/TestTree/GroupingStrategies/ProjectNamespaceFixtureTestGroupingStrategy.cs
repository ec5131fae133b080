/*
 * Builds a four-level tree of project, namespace, fixture and test rows for each test. It reuses
 * any row already in the row set under the id computed for its level, creates only the missing
 * ones, and makes each row the parent of the next level. Namespaces are kept whole rather than
 * split into segments, and they are scoped to their project. Fixture-level tests stop at the
 * fixture level and get no test row.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class ProjectNamespaceFixtureTestGroupingStrategy : TestTreeGroupingStrategy
    {
        public override string ToString()
        {
            return "Namespace-Fixture-Test-Project";
        }

        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            CreateProjectTreeRows(components, rowSet, false);

            foreach (var test in tests)
                createOrAssociateTestRows(test, rowSet);
        }

        private void createOrAssociateTestRows(UITest test, TestTreeRowSet rowSet)
        {
            TestTreeRow parentRow = null;
            // A fixture test walks levels 0 to 2; an ordinary test also reaches level 3.
            var levelCount = test.TestName.IsFixtureTest ? 3 : 4;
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

        private string getRowIdentityForLevel(int level, UITest test)
        {
            switch (level)
            {
                case 0:
                    return test.UIComponent.SnapshotComponent.UniqueName.ToString();
                case 1:
                    // For example, namespace "A.B" in a project whose unique name is "P" gets the
                    // id "A.B@P", while a test whose namespace falls back to "<Global>" gets
                    // "<Global>@P".
                    return namespaceOrGlobalIfEmpty(test) + "@" + test.UIComponent.SnapshotComponent.UniqueName;
                case 2:
                    return test.TestName.TestFixtureName.UniqueId;
                default:
                    return test.TestName.UniqueId;
            }
        }

        private static string namespaceOrGlobalIfEmpty(UITest test)
        {
            return test.DiscoveryData.Namespace.ToStringWithNullTolerance(("<Global>")); 
        }

        private static TestTreeRow createRowForLevel(int level, UITest test, TestTreeRow parent, string rowId)
        {
            switch (level)
            {
                case 0:
                    return new ProjectRow(test.UIComponent);
                case 1:
                    // The component comes from the parent project row's contextual object, and the
                    // cast throws if that object is not a UIComponent.
                    return new NamespaceRow(namespaceOrGlobalIfEmpty(test), test.DiscoveryData.Namespace, parent, (UIComponent)parent.GetContextualObject(), false, rowId);
                case 2:
                    return new FixtureRow(test, parent, rowId, true);
                case 3:
                    return new TestRow(test, parent, rowId, false);
                default:
                    // The walk only produces levels 0 to 3, so this is reached only if levelCount
                    // grows.
                    throw new ApplicationException("Level not valid for test tree hierarchy: " + level);
            }
        }
    }
}
