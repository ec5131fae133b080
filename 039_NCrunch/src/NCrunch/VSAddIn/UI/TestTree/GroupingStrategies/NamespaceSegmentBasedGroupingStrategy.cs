/*
 * Base for strategies that turn a test's namespace into a chain of nested namespace rows, one for
 * each segment the subclass supplies. It reuses rows already in the row set and returns the
 * deepest row so the caller can place fixture rows beneath it.
 */
using System.Collections.Generic;
using nCrunch.Common;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.GroupingStrategies
{
    public abstract class NamespaceSegmentBasedGroupingStrategy : TestTreeGroupingStrategy
    {
        protected abstract IEnumerable<string> getNamespaceSections(UITest test, UIComponent applicableComponent);

        protected TestTreeRow CreateRowsForNamespaceSections(UITest test, TestTreeRow parentRow, TestTreeRowSet rowSet, UIComponent applicableComponent)
        {
            string namespaceSection = null;
            // The path accumulates segments, so "A.B.C" produces rows with the paths "A", "A.B"
            // and "A.B.C", each parented on the one before.
            var namespaceSectionPath = string.Empty;
            foreach (var newNamespaceSection in getNamespaceSections(test, applicableComponent))
            {
                namespaceSection = newNamespaceSection;
                if (namespaceSectionPath == string.Empty)
                    namespaceSectionPath = namespaceSection;
                else
                    namespaceSectionPath += "." + namespaceSection;

                // With a component, the id is scoped to it, which keeps the same namespace in two
                // projects apart; without a component, the rows are shared.
                var id = (applicableComponent == null) ? namespaceSectionPath : namespaceSectionPath + "@" + applicableComponent.SnapshotComponent.UniqueName;
                var existingRow = rowSet.ExistingRowsById.TryGet(id) as TestTreeRow;
                if (existingRow == null)
                {                    
                    existingRow = new NamespaceRow(namespaceSection, namespaceSectionPath, parentRow, applicableComponent, true, id);
                    rowSet.AddRow(existingRow);
                }
                parentRow = existingRow;
            }

            // If no segments were produced, the caller's parent row is returned unchanged.
            return parentRow;
        }
    }
}
