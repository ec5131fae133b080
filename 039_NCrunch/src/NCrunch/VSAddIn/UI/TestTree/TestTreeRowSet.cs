/*
 * Holds the rows of a tree being built, indexed by id, together with the expansion state of the
 * previous tree so that rebuilt rows keep it.
 */
using System.Collections.Generic;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestTreeRowSet
    {
        private readonly IDictionary<string, nCrunch.Client.UI.TestTree.TreeRows.TestTreeRow> existingRowsById;
        private readonly nCrunch.VSAddIn.UI.TreeGridControl.ExpandedRowCollection previousExpandedRows;

        public TestTreeRowSet(IDictionary<string, nCrunch.Client.UI.TestTree.TreeRows.TestTreeRow> existingRowsById, nCrunch.VSAddIn.UI.TreeGridControl.ExpandedRowCollection previousExpandedRows)
        {
            this.previousExpandedRows = previousExpandedRows;
            this.existingRowsById = existingRowsById;
        }

        public IDictionary<string, nCrunch.Client.UI.TestTree.TreeRows.TestTreeRow> ExistingRowsById => existingRowsById;
        public nCrunch.VSAddIn.UI.TreeGridControl.ExpandedRowCollection PreviousExpandedRows => previousExpandedRows;

        /// <summary>
        /// Attaches the row to its parent, registers its id, and expands it if a previous row with
        /// the same id was expanded. It never collapses a row. The parent must have been added
        /// first, and callers look ids up first so that the same id is not added twice.
        /// </summary>
        public void AddRow(nCrunch.Client.UI.TestTree.TreeRows.TestTreeRow row)
        {
            if (row.Parent != null)
                row.Parent.ChildRows.Add(row);
            existingRowsById.Add(row.Id, row);
            if (previousExpandedRows != null)
            {
                var previousRow = previousExpandedRows.GetRowById(row.Id);
                if (previousRow != null)
                    if (previousRow.IsExpanded)
                        row.IsExpanded = true;
            }
        }
    }
}
