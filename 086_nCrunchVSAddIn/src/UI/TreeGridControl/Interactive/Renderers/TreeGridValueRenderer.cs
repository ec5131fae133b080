/*
 * Base class for cell renderers. Initialise stores the grid context and value that subclasses read
 * in Paint. Subclasses can set a tooltip, which the renderers here do when their text is
 * truncated.
 */
using System.Drawing;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
    public abstract class TreeGridValueRenderer
    {
        protected object _value;
		protected GridContext _context;
    	protected bool _initialised;
        private string _toolTip;

		public abstract void Paint(Graphics graphics, Palette palette);

        /// <summary>
        /// Must run before Paint, because the Paint implementations read _context without checking
        /// it.
        /// </summary>
        public void Initialise(GridContext context, object value)
        {
            _context = context;
        	_value = value;
			_initialised = true;
        }

        public string ToolTip
        {
            get { return _toolTip; }
            protected set { _toolTip = value; }
        }
    }
}
