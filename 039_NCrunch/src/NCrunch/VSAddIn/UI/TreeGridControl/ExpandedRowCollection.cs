/*
 * Keeps a flat, display-ordered list of the tree rows currently visible, where each row's shown
 * children follow it directly. It also keeps an id lookup that covers rows hidden under collapsed
 * parents too. The constructor and ExpandRow splice children in depth-first through InsertRows,
 * and CollapseRow removes the run of descendants that follows a row.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// Represents a collection of all expanded rows.
    /// </summary>
    public class ExpandedRowCollection : List<TreeGridRow>
    {
        private readonly IDictionary<string, TreeGridRow> rowsById = new Dictionary<string, TreeGridRow>();

        public ExpandedRowCollection(IList<TreeGridRow> rootRows)
        {
            InsertRows(rootRows, 0);
        }

        /// <summary>
        /// Returns how many rows went into the list, including expanded descendants, so the caller
        /// can move its insert position past them. Example: roots A (expanded, children B and C)
        /// and D (collapsed, child E) give A, B, C, D, with E only registered by id, and a count of
        /// 4.
        /// </summary>
        private Int32 InsertRows(IList<TreeGridRow> rows, Int32 insertIndex)
        {
            Int32 insertedCount = 0;
            Int32 rowIndex = 0;
            while (rowIndex < rows.Count)
            {
                TreeGridRow row = rows[rowIndex];
                Insert(insertIndex, row);
                rowsById[row.Id] = row;

                rowIndex++;
                insertIndex++;
                insertedCount++;

                if (row.IsExpanded)
                {
                    Int32 childCount = InsertRows(row.ChildRows, insertIndex);
                    insertedCount += childCount;
                    insertIndex += childCount;
                }
                else
                {
                    RegisterRows(row.ChildRows);
                }
            }

            return insertedCount;
        }

        private void RegisterRows(IList<TreeGridRow> rows)
        {
            foreach (TreeGridRow node in rows)
            {
                rowsById[node.Id] = node;
                RegisterRows(node.ChildRows);
            }
        }

        public void ExpandRow(TreeGridRow row)
        {
            Int32 rowIndex = IndexOfRow(row);
            if (rowIndex < 0)
            {
                return;
            }

            // Children that are themselves expanded bring their own descendants along; the row's
            // own IsExpanded flag is not changed here.
            InsertRows(row.ChildRows, rowIndex + 1);
        }

        public void CollapseRow(TreeGridRow row)
        {
            Int32 rowIndex = IndexOfRow(row);
            if (rowIndex < 0)
            {
                return;
            }
            RemoveDescendants(row, rowIndex + 1);
        }

        /// <summary>
        /// Removes the run of rows at index whose Parent is the given row. After each removal that
        /// row's descendants have shifted to the same index, so the recursive call clears them
        /// before the loop checks the next sibling.
        /// </summary>
        private void RemoveDescendants(TreeGridRow parent, Int32 index)
        {
            while (index < Count)
            {
                TreeGridRow row = this[index];
                if (row.Parent != parent)
                {
                    return;
                }

                RemoveAt(index);
                RemoveDescendants(row, index);
            }
        }

        /// <summary>
        /// Matches by TreeGridRow equality, which compares Id, not reference.
        /// </summary>
        private Int32 IndexOfRow(TreeGridRow row)
        {
            Int32 index = 0;
            for (; index < Count && this[index] != row; index++)
            {
            }

            if (index != Count)
            {
                return index;
            }
            return -1;
        }

        public TreeGridRow GetRowById(string id)
        {
            return rowsById.TryGet(id);
        }
    }
}
