/*
 * Drag operation that moves the boundary between two adjacent columns. While the cursor is between
 * the left column's start and the right column's end, it draws a vertical guide line below the
 * header. On drop, the left column is sized up to the cursor and the right column takes the
 * difference, so their combined width stays the same.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public class ColumnResizeOperation : IDragOperation
	{
		private readonly TreeGridColumn m_leftColumn;

		private readonly TreeGridColumn m_rightColumn;

		public TreeGridColumn[] ApplicableColumns
		{
			get
			{
				TreeGridColumn[] obj = new TreeGridColumn[2]
				{
					m_leftColumn,
					null
				};
				obj[1] = m_rightColumn;
				return obj;
			}
		}

		public ColumnResizeOperation(TreeGridColumn leftColumn, TreeGridColumn rightColumn)
		{
			m_rightColumn = rightColumn;
			m_leftColumn = leftColumn;
		}

		public object GetDragData()
		{
			return this;
		}

		public void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY)
		{
			if (cursorViewX >= m_leftColumn.Left && cursorViewX <= m_rightColumn.Left + m_rightColumn.Width)
			{
				graphics.DrawLine(palette.ForegroundPen, cursorViewX, treeGrid.ColumnHeaderSize, cursorViewX, treeGrid.Height);
			}
		}

		public void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY)
		{
			int width = m_leftColumn.Width;
			m_leftColumn.Width = cursorViewX - m_leftColumn.Left;
			// Left at 100 with width 80, right width 60, dropped at 150: left becomes 50, right
			// becomes 90, and the total stays 140.
			m_rightColumn.Width += width - m_leftColumn.Width;
			treeGrid.AlignColumnLayoutRelativeSizes();
		}

		public bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY)
		{
			if (cursorViewX < m_leftColumn.Left)
			{
				return false;
			}
			if (cursorViewX > m_rightColumn.Left + m_rightColumn.Width)
			{
				return false;
			}
			return true;
		}

		public DragDropEffects GetDragEffect()
		{
			return DragDropEffects.Move;
		}
	}
}
