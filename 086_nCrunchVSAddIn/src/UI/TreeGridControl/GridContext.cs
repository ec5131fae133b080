/*
 * Read-only value that groups the grid, a rectangle, a row, a column and a palette for a paintable
 * cell to work from. The RespecifyDimensions overloads copy everything except the rectangle, and
 * the Scale methods multiply by the grid's ScalingFactor.
 */
using System.Drawing;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public struct GridContext
	{
		private readonly TreeGrid treeGrid;

		private readonly Rectangle dimensions;

		private readonly TreeGridRow row;

		private readonly TreeGridColumn column;

		private readonly Palette palette;

		public TreeGrid TreeGrid => treeGrid;

		public Rectangle Dimensions => dimensions;

		public TreeGridRow Row => row;

		public TreeGridColumn Column => column;

		public Palette Palette => palette;

		public GridContext(TreeGrid treeGrid, Rectangle dimensions, TreeGridRow row, TreeGridColumn column, Palette palette)
		{
			this.treeGrid = treeGrid;
			this.dimensions = dimensions;
			this.row = row;
			this.column = column;
			this.palette = palette;
		}

		public GridContext RespecifyDimensions(Rectangle newDimensions)
		{
			return new GridContext(TreeGrid, newDimensions, Row, Column, Palette);
		}

		public GridContext RespecifyDimensions(int left, int top)
		{
			// The point form gives a zero-size rectangle at the given position.
			return new GridContext(TreeGrid, new Rectangle(left, top, 0, 0), Row, Column, Palette);
		}

		public float ScaleAsFloat(float value)
		{
			return (float)((double)value * TreeGrid.ScalingFactor);
		}

		public int Scale(int value)
		{
			// The result is truncated toward zero, so 5 at a factor of 1.5 gives 7.
			return (int)((double)value * TreeGrid.ScalingFactor);
		}
	}
}
