/*
 * Lets the user drag the border between two adjacent tree grid columns, using itself as the drag
 * data. While the cursor stays between the left column's left edge and the right column's right
 * edge, a vertical guide line is painted and a drop is allowed. On drop, the width the left column
 * loses or gains is given to or taken from the right column, and the grid then realigns its
 * relative column sizes.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class ColumnResizeOperation : IDragOperation
    {
        private readonly TreeGridColumn _leftColumn;
        private readonly TreeGridColumn _rightColumn;

        public ColumnResizeOperation(TreeGridColumn leftColumn, TreeGridColumn rightColumn)
        {
            _rightColumn = rightColumn;
            _leftColumn = leftColumn;
        }

        public TreeGridColumn[] ApplicableColumns => new[] { _leftColumn, _rightColumn };

        public object GetDragData()
        {
            return this;
        }

        public void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY)
        {
            // Outside the span of the two columns no guide is drawn; CanDrop uses the same bounds,
            // so the line shows exactly where a drop is accepted.
            if (cursorViewX < _leftColumn.Left)
                return;

            if (cursorViewX > _rightColumn.Left + _rightColumn.Width)
                return;

            graphics.DrawLine(palette.ForegroundPen, cursorViewX, treeGrid.ColumnHeaderSize, cursorViewX, treeGrid.Height);
        }

        public void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY)
        {
            // Keeps the combined width unchanged: with Left 100, Width 80 and cursor at 150, the
            // left column becomes 50, the delta is 30, and the right column grows by 30.
            var leftWidthDelta = _leftColumn.Width;
            _leftColumn.Width = cursorViewX - _leftColumn.Left;
            leftWidthDelta -= _leftColumn.Width;
            _rightColumn.Width += leftWidthDelta;

            treeGrid.AlignColumnLayoutRelativeSizes();
        }

        public bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY)
        {
            if (cursorViewX < _leftColumn.Left)
                return false;

            if (cursorViewX > _rightColumn.Left + _rightColumn.Width)
                return false;

            return true;
        }

        public DragDropEffects GetDragEffect()
        {
            return DragDropEffects.Move;
        }
    }
}
