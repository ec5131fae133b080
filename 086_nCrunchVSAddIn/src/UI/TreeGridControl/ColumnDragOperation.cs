/*
 * Drag operation that moves one tree grid column to a new place among the header's column sizers.
 * While dragging, it draws a bar in the header at the sizer nearest the cursor, or at the header's
 * left or right edge when the cursor is closer to that edge. On drop it works out the matching
 * insertion index and reorders the column list. Both paths choose the sizer through
 * GetClosestColumnSizerIndex.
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
		private readonly TreeGridColumn m_column;

		public ColumnDragOperation(TreeGridColumn column)
		{
			m_column = column;
		}

		public object GetDragData()
		{
			return m_column.Title;
		}

		public void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY)
		{
			if (cursorViewY < treeGrid.ColumnHeaderSize && treeGrid.ColumnSizers.Count != 0)
			{
				PaintableColumnSizer paintableColumnSizer = treeGrid.ColumnSizers[GetClosestColumnSizerIndex(treeGrid, cursorViewX)];
				// The edge tests compare the cursor's distance to the nearest sizer. The bar goes
				// to 0 when the cursor is closer to the left edge, and 5 pixels inside HeaderWidth
				// when it is closer to the right edge.
				int num = Math.Abs(paintableColumnSizer.Context.Dimensions.Left - cursorViewX);
				GridContext context = paintableColumnSizer.Context;
				int num2;
				if (cursorViewX < num)
				{
					num2 = 0;
				}
				else if (treeGrid.HeaderWidth - cursorViewX < num)
				{
					num2 = treeGrid.HeaderWidth - 5;
				}
				else
				{
					num2 = context.Dimensions.Left;
				}
				graphics.FillRectangle(palette.ForegroundBrush, num2, 0, 3, treeGrid.ColumnHeaderSize);
			}
		}

		public void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY)
		{
			// As in painting, nothing happens when there are no sizers to place the column by.
			if (treeGrid.ColumnSizers.Count == 0)
			{
				return;
			}
			int closestColumnSizerIndex = GetClosestColumnSizerIndex(treeGrid, cursorViewX);
			PaintableColumnSizer paintableColumnSizer = treeGrid.ColumnSizers[GetClosestColumnSizerIndex(treeGrid, cursorViewX)];
			int num = Math.Abs(paintableColumnSizer.Context.Dimensions.Left - cursorViewX);
			int num2;
			if (cursorViewX < num)
			{
				num2 = 0;
			}
			else if (treeGrid.HeaderWidth - cursorViewX < num)
			{
				// Columns.Count means the column is appended. Otherwise it is placed just after
				// the nearest sizer.
				num2 = treeGrid.Columns.Count;
			}
			else
			{
				num2 = closestColumnSizerIndex + 1;
			}
			int num3 = treeGrid.Columns.IndexOf(m_column);
			if (num2 != num3)
			{
				treeGrid.Columns.RemoveAt(num3);
				// Removing the column first moves later indexes down by one. Moving index 1 to
				// target 4 in A B C D E gives A C D B E.
				if (num2 > num3)
				{
					num2--;
				}
				treeGrid.Columns.Insert(num2, m_column);
				treeGrid.TriggerLayoutUpdated();
			}
		}

		public bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY)
		{
			if (objectUnderCursor is PaintableColumnHeader)
			{
				return true;
			}
			return objectUnderCursor is PaintableColumnSizer;
		}

		public DragDropEffects GetDragEffect()
		{
			return DragDropEffects.Move;
		}

		/// <summary>
		/// A linear scan keeps the first sizer with the smallest distance, so ties go to the
		/// earlier index. Callers must make sure at least one sizer exists.
		/// </summary>
		private int GetClosestColumnSizerIndex(TreeGrid treeGrid, int cursorViewX)
		{
			int result = 0;
			for (int i = 1; i < treeGrid.ColumnSizers.Count; i++)
			{
				if (Math.Abs(treeGrid.ColumnSizers[i].Context.Dimensions.Left - cursorViewX) < Math.Abs(treeGrid.ColumnSizers[result].Context.Dimensions.Left - cursorViewX))
				{
					result = i;
				}
			}
			return result;
		}
	}
}
