/*
 * Reorders tree grid columns by dragging a column header. The column sizer whose Left edge is
 * nearest the cursor sets the drop slot. A cursor nearer the grid's left edge or right edge than
 * that sizer snaps to the first or last slot instead. PaintOperationOnTreeGrid and Drop repeat the
 * same three-way choice, so the bar drawn during the drag marks the slot where Drop inserts the
 * column. Drop removes the column, reinserts it, and raises TriggerLayoutUpdated.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class ColumnDragOperation : IDragOperation
    {
        private readonly TreeGridColumn _column;

        public ColumnDragOperation(TreeGridColumn column)
        {
            _column = column;
        }

        public object GetDragData()
        {
            return _column.Title;
        }

        public void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX,
                                             int cursorViewY)
        {
            // The bar is drawn only while the cursor is inside the header band. An empty sizer
            // list is rejected here because index 0 would be out of range.
            if (cursorViewY >= treeGrid.ColumnHeaderSize || treeGrid.ColumnSizers.Count == 0)
                return;

            int index = getClosestColumnSizerIndex(treeGrid, cursorViewX);
            PaintableColumnSizer closestSizer = treeGrid.ColumnSizers[index];
            int dropIndicatorX;

            // For example, with the nearest sizer at 100 and the cursor at 30, 30 is less than the
            // distance 70, so the bar goes at x = 0. The right-hand snap draws at HeaderWidth - 5
            // so the 3-pixel bar stays visible.
            if (cursorViewX < System.Math.Abs(closestSizer.Context.Dimensions.Left - cursorViewX))
                dropIndicatorX = 0;
            else if (treeGrid.HeaderWidth - cursorViewX <
                     System.Math.Abs(closestSizer.Context.Dimensions.Left - cursorViewX))
                dropIndicatorX = treeGrid.HeaderWidth - 5;
            else
                dropIndicatorX = closestSizer.Context.Dimensions.Left;

            graphics.FillRectangle(palette.ForegroundBrush, dropIndicatorX, 0, 3, treeGrid.ColumnHeaderSize);
        }

        public void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY)
        {
            if (treeGrid.ColumnSizers.Count == 0)
                return;

            int index = getClosestColumnSizerIndex(treeGrid, cursorViewX);
            PaintableColumnSizer closestSizer = treeGrid.ColumnSizers[getClosestColumnSizerIndex(treeGrid, cursorViewX)];
            int dropIndex;

            if (cursorViewX < System.Math.Abs(closestSizer.Context.Dimensions.Left - cursorViewX))
                dropIndex = 0;
            else if (treeGrid.HeaderWidth - cursorViewX <
                     System.Math.Abs(closestSizer.Context.Dimensions.Left - cursorViewX))
                dropIndex = treeGrid.Columns.Count;
            else
                dropIndex = index + 1;

            int dragIndex = treeGrid.Columns.IndexOf(_column);

            // Dropping into the column's own slot changes nothing. When dropIndex is dragIndex +
            // 1, the remove-and-insert below puts the column back where it was, but layout is
            // still triggered.
            if (dropIndex == dragIndex)
                return;

            treeGrid.Columns.RemoveAt(dragIndex);

            // Removing the column shifts every later column left by one. For example, with
            // dragIndex 1 and dropIndex 3, the insert goes at 2, which lands it after the column
            // that was at 2.
            if (dropIndex > dragIndex)
                dropIndex--;

            treeGrid.Columns.Insert(dropIndex, _column);
            treeGrid.TriggerLayoutUpdated();
        }

        public bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY)
        {
            // Only the type of object under the cursor is checked. The coordinates are ignored.
            return objectUnderCursor is PaintableColumnHeader || objectUnderCursor is PaintableColumnSizer;
        }

        public DragDropEffects GetDragEffect()
        {
            return DragDropEffects.Move;
        }

        /// <summary>
        /// This is a linear scan. Ties keep the earlier index, and a single sizer gives 0.
        /// </summary>
        private int getClosestColumnSizerIndex(TreeGrid treeGrid, int cursorViewX)
        {
            int closestSizerIndex = 0;
            for (int i = 1; i < treeGrid.ColumnSizers.Count; i++)
            {
                if (System.Math.Abs(treeGrid.ColumnSizers[i].Context.Dimensions.Left - cursorViewX) <
                    System.Math.Abs(treeGrid.ColumnSizers[closestSizerIndex].Context.Dimensions.Left - cursorViewX))
                    closestSizerIndex = i;
            }

            return closestSizerIndex;
        }
    }
}
