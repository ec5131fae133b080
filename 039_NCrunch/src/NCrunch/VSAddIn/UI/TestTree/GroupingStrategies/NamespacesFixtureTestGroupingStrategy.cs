/*
 * Groups tests by namespace segments, then fixture, then test, with no project level. Namespace
 * rows are built without a component, so identical namespaces from different projects merge into
 * one chain. Tests with a null or empty namespace share a single top-level "<Global>" row.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public class NamespacesFixtureTestGroupingStrategy : NamespaceSegmentBasedGroupingStrategy
    {
        public override string ToString()
        {
            return "Namespace-Fixture-Test";
        }

        public override void CreateTestTreeRows(IEnumerable<UIComponent> components, IList<UITest> tests, TestTreeRowSet rowSet)
        {
            CreateProjectTreeRows(components, rowSet, true);

            foreach (var test in tests)
            {
                TestTreeRow parentRow = null;
                // Null or empty namespaces skip the segment path, which would call Split on them,
                // and are placed under the shared "<Global>" row instead.
                if (test.DiscoveryData.Namespace.IsEmptyOrNull())
                {
                    var id = "<Global>";
                    parentRow = rowSet.ExistingRowsById.TryGet(id) as TestTreeRow;
                    if (parentRow == null)
                    {
                        parentRow = new NamespaceRow(id, null, null, null, true, id);
                        rowSet.AddRow(parentRow);
                    }
                }
                else
                    parentRow = CreateRowsForNamespaceSections(test, parentRow, rowSet, null);

                parentRow = EnsureFixtureRowExists(test, parentRow, rowSet);
                // Fixture-level tests stop at their fixture row; only ordinary tests get a test
                // row below it.
                if (!test.TestName.IsFixtureTest)
                    CreateTestRow(test, parentRow, rowSet);
            }
        }

        protected override IEnumerable<string> getNamespaceSections(UITest test, UIComponent applicableComponent)
        {
            // Each dot-separated part becomes one segment, so "A.B" gives "A" and then "B".
            return test.DiscoveryData.Namespace.Split('.');
        }
    }
}
