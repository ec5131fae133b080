using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class ProjectNamespacesFixtureTestGroupingStrategy : NamespaceSegmentBasedGroupingStrategy
    {
        public override string ToString()
        {
            return "Project, Namespaces, Fixture, Test";
        }

        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            // Locate or add the project row
            TestTreeRow parentRow = (TestTreeRow)rowSet.GetRowById(test.SnapshotComponent.UniqueName.ToString().ToLower());
            if (parentRow == null)
                parentRow = CreateProjectRow(rowSet, test.ModelComponent);

            if (test.DiscoveryData.Namespace.IsEmptyOrNull())
            {
                // The "(no namespace)" row is keyed per project, so each project gets its own
                // placeholder row.
                string rowId = test.SnapshotComponent.UniqueName.ToString().ToLower() + "\0(no namespace)";
                TestTreeRow noNamespaceRow = (TestTreeRow)rowSet.GetRowById(rowId);

                if (noNamespaceRow == null)
                {
                    noNamespaceRow = new NamespaceRow("(no namespace)", null, parentRow, test.ModelComponent.SnapshotComponent.UniqueName, null, true, rowId);
                    rowSet.AddOrReplaceRow(noNamespaceRow);
                }

                parentRow = noNamespaceRow;
            }
            else
                parentRow = CreateRowsForNamespaceSections(test, parentRow, rowSet, test.ModelComponent);

            // Locate or add the fixture row under the namespace the test belongs to
            parentRow = EnsureFixtureRowExists(test, parentRow, rowSet);

            // Add the test row under its fixture
            CreateTestRow(test, parentRow, rowSet, potentiallyChangedParents, newOrUpdatedRows);
        }

        protected override bool ProjectFailuresOnly => false;

        protected override IEnumerable<string> getNamespaceSections(ModelTest test, ModelComponent applicableComponent)
        {
            // The trailing dot makes only whole leading segments match. For example, "Foo." does
            // not match the namespace "FooBar.X".
            string categorySourceProjectName = applicableComponent.DteName + ".";
            string namespaceToSplit = test.DiscoveryData.Namespace + ".";

            // Trim the namespace - if it starts with the project namespace, we already have a group for the project,
            // so lets not double up on what we are grouping
            namespaceToSplit = namespaceToSplit.StartsWith(categorySourceProjectName) ? namespaceToSplit.Substring(categorySourceProjectName.Length) : test.DiscoveryData.Namespace;

            return namespaceToSplit.Split('.').Where(s => !s.IsEmptyOrNull());
        }
    }
}
