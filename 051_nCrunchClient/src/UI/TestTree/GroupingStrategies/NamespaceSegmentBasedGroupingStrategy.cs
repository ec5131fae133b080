/*
 * Creates one namespace row per segment of a dotted namespace, nesting each under the previous
 * one, and returns the deepest row as the parent for fixture rows. Subclasses decide which
 * segments to use through getNamespaceSections. Row ids are cumulative keys, so rows for shared
 * namespace prefixes are reused across tests.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using System;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
    public abstract class NamespaceSegmentBasedGroupingStrategy : TestTreeGroupingStrategy
    {
        protected TestTreeRow CreateRowsForNamespaceSections(ModelTest test, TestTreeRow parentRow, TreeGridRowCollection rowSet, ModelComponent applicableComponent)
        {
            string currentNamespaceKey = string.Empty;

            // If no segments come back, the given parentRow is returned unchanged.
            foreach (string namespaceSection in getNamespaceSections(test, applicableComponent))
            {
                if (currentNamespaceKey == string.Empty)
                    currentNamespaceKey = namespaceSection;
                else
                    currentNamespaceKey += "." + namespaceSection;

                // For segments "A", "B" and a component, the ids are "A:<name>" then "A.B:<name>",
                // with the name in lower case. Without a component they are just "A" and "A.B", so
                // each project gets its own copy of the hierarchy.
                string rowId = ((applicableComponent == null) ? currentNamespaceKey : currentNamespaceKey + ":" + applicableComponent.SnapshotComponent.UniqueName.ToString().ToLower());
                TestTreeRow matchingRow = (TestTreeRow)rowSet.GetRowById(rowId);

                if (matchingRow == null)
                {
                    matchingRow = new NamespaceRow(namespaceSection, currentNamespaceKey, parentRow, ((applicableComponent == null) ? ComponentUniqueName.Empty : applicableComponent.SnapshotComponent.UniqueName), null, true, rowId);
                    rowSet.AddOrReplaceRow(matchingRow);
                }

                // The found or created row becomes the parent of the next segment, which chains
                // the rows into a path.
                parentRow = matchingRow;
            }

            return parentRow;
        }

        protected abstract IEnumerable<string> getNamespaceSections(ModelTest test, ModelComponent applicableComponent);
    }
}
