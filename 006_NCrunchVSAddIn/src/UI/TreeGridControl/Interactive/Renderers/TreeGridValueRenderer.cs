/*
 * Base class for cell renderers. Initialise stores the grid context and value that subclasses read
 * in Paint. Subclasses set ToolTip when their text does not fit the cell.
 */
using System.Drawing;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public abstract class TreeGridValueRenderer
	{
		protected object _value;

		protected GridContext _context;

		protected bool _initialised;

		public string ToolTip { get; protected set; }

		public void Initialise(GridContext context, object value)
		{
			_context = context;
			_value = value;
			_initialised = true;
		}

		public abstract void Paint(Graphics graphics, Palette palette);
	}
}
