/*
 * Immutable value that bundles the grid, a target rectangle, a row, a column and a palette. The
 * RespecifyDimensions overloads copy everything except the rectangle, and the two-integer form
 * makes a zero-size rectangle at that point. Scale multiplies by the grid's ScalingFactor and
 * truncates toward zero, so 15 at a factor of 1.5 gives 22.
 */
using System.Drawing;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public struct GridContext
	{
	    public GridContext(TreeGrid treeGrid, Rectangle dimensions, TreeGridRow row, TreeGridColumn column, Palette palette)
		{
		    TreeGrid = treeGrid;
		    this.Dimensions = dimensions;
			this.Row = row;
			this.Column = column;
			Palette = palette;
		}

	    public TreeGrid TreeGrid { get; }
	    public Rectangle Dimensions { get; }
		public TreeGridRow Row { get; }
		public TreeGridColumn Column { get; }
		public Palette Palette { get; }

        public GridContext RespecifyDimensions(Rectangle newDimensions)
        {
            return new GridContext(TreeGrid, newDimensions, Row, Column, Palette);
        }

        public GridContext RespecifyDimensions(int left, int top)
	    {
	        return new GridContext(TreeGrid, new Rectangle(left, top, 0, 0), Row, Column, Palette);
	    }

	    public float ScaleAsFloat(float value)
	    {
	        return (float)(value * TreeGrid.ScalingFactor);
	    }

	    public int Scale(int value)
	    {
	        return (int)(value * TreeGrid.ScalingFactor);
	    }
    }
}
