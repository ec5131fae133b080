/*
 * Moves a grid column to a new position when its header is dragged. While dragging, a 3-pixel
 * vertical marker is painted in the header band at the column sizer nearest the cursor, or at the
 * grid's left or right edge when the cursor is closer to that edge. On drop, the same
 * nearest-sizer choice picks the insertion index, the column list is reordered, and the grid is
 * told its layout changed. A drop is accepted only over a column header or a column sizer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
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

        public void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY)
        {
            // The marker is painted only inside the header band; with the cursor below it, nothing
            // is drawn.
            if (cursorViewY >= treeGrid.ColumnHeaderSize)
                return;

            if (treeGrid.ColumnSizers.Count == 0)
                return;

            var columnSizerIndex = getClosestColumnSizerIndex(treeGrid, cursorViewX);

            var column = treeGrid.ColumnSizers[columnSizerIndex];
            var lineX = column.Context.Dimensions.Left;

            // The marker snaps to x = 0 when the cursor is closer to the left edge than to the
            // nearest sizer. It snaps to 5 pixels in from HeaderWidth when the cursor is closer to
            // the right edge.
            if (cursorViewX < Math.Abs(column.Context.Dimensions.Left - cursorViewX))
                lineX = 0;
            else if (treeGrid.HeaderWidth - cursorViewX < Math.Abs(column.Context.Dimensions.Left - cursorViewX))
                lineX = treeGrid.HeaderWidth - 5;

            graphics.FillRectangle(palette.ForegroundBrush, lineX, 0, 3, treeGrid.ColumnHeaderSize);
        }

        public void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY)
        {
            if (treeGrid.ColumnSizers.Count == 0)
                return;

            var columnSizerIndex = getClosestColumnSizerIndex(treeGrid, cursorViewX);

            var column = treeGrid.ColumnSizers[getClosestColumnSizerIndex(treeGrid, cursorViewX)];
            // By default the column is inserted at the slot just after the nearest sizer's index.
            var targetColumnIndex = columnSizerIndex + 1;

            // These are the same edge tests as in painting, mapped to the first slot or to the
            // slot past the last column.
            if (cursorViewX < Math.Abs(column.Context.Dimensions.Left - cursorViewX))
                targetColumnIndex = 0;
            else if (treeGrid.HeaderWidth - cursorViewX < Math.Abs(column.Context.Dimensions.Left - cursorViewX))
                targetColumnIndex = treeGrid.Columns.Count;

            var currentIndex = treeGrid.Columns.IndexOf(_column);

            if (currentIndex == targetColumnIndex)
                return;

            treeGrid.Columns.RemoveAt(currentIndex);

            // Removing the column first shifts every later index down by one, so a target beyond
            // the current position must be decremented. For example, with A B C D E, moving B
            // (index 1) to target 4 removes it and inserts at 3, giving A C D B E.
            if (targetColumnIndex > currentIndex)
                targetColumnIndex--;

            treeGrid.Columns.Insert(targetColumnIndex, _column);

            treeGrid.TriggerLayoutUpdated();
        }

        public bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY)
        {
            return objectUnderCursor is PaintableColumnHeader || objectUnderCursor is PaintableColumnSizer;
        }

        public DragDropEffects GetDragEffect()
        {
            return DragDropEffects.Move;
        }

        /// <summary>
        /// Linear scan for the sizer whose Left is closest to the cursor x. Ties keep the lower
        /// index. An empty list returns 0, which is why both callers check Count first.
        /// </summary>
        private int getClosestColumnSizerIndex(TreeGrid treeGrid, int cursorViewX)
        {
            var closestIndex = 0;

            for (var i = 1; i < treeGrid.ColumnSizers.Count; i++)
            {
                if (Math.Abs(treeGrid.ColumnSizers[i].Context.Dimensions.Left - cursorViewX) < Math.Abs(treeGrid.ColumnSizers[closestIndex].Context.Dimensions.Left - cursorViewX))
                    closestIndex = i;
            }

            return closestIndex;
        }
    }
}
