/*
 * Groups tests by the segments of their namespace, then by fixture, then by test, with no project
 * level. Tests whose namespace is empty or null share one top-level "(no namespace)" row. Fixture
 * and test rows come from the base class helpers.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public class NamespacesFixtureTestGroupingStrategy : NamespaceSegmentBasedGroupingStrategy
    {
        public override string ToString()
        {
            return "Namespaces, Fixture, Test";
        }

        public override void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
        {
            TestTreeRow parentRow = null;

            if (test.DiscoveryData.Namespace.IsEmptyOrNull())
            {
                // The same text serves as both the label and the id. Because there is no component
                // suffix, every project's namespace-less tests land under this single root row.
                string rowId = "(no namespace)";
                parentRow = (TestTreeRow)rowSet.GetRowById(rowId);

                if (parentRow == null)
                {
                    parentRow = new NamespaceRow(rowId, null, null, ComponentUniqueName.Empty, null, true, rowId);
                    rowSet.AddOrReplaceRow(parentRow);
                }
            }
            else
                parentRow = CreateRowsForNamespaceSections(test, parentRow, rowSet, null);

            // Locate or add the fixture row under the namespace the test belongs to
            parentRow = EnsureFixtureRowExists(test, parentRow, rowSet);

            // Add the test row under its fixture
            CreateTestRow(test, parentRow, rowSet, potentiallyChangedParents, newOrUpdatedRows);
        }

        protected override bool ProjectFailuresOnly => true;

        /// <summary>
        /// Only reached with a non-empty namespace. For "A.B.C" this yields A, B and C, which
        /// become rows with keys "A", "A.B" and "A.B.C".
        /// </summary>
        protected override IEnumerable<string> getNamespaceSections(ModelTest test, ModelComponent applicableComponent)
        {
            return test.DiscoveryData.Namespace.Split('.');
        }
    }
}
