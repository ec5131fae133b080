/*
 * Base of a composite tree of grid drawables, where each object holds a GridContext with its
 * rectangle and a list of child objects. Painting visits children in insertion order. Clicks,
 * cursors and tooltips go to children whose rectangle contains the point, using half-open bounds
 * that include the left and top edges and exclude the right and bottom.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;

    public abstract class PaintableObject
    {
        protected GridContext _context;
        private IList<PaintableObject> _childObjects;
        protected string _toolTip;

        public PaintableObject(GridContext context)
        {
            _context = context;
            _childObjects = new List<PaintableObject>();
        }

        public GridContext Context
        {
            get { return _context; }
        }

        protected int MeasureTextLength(string text, Font font)
        {
            // Widths are measured with the grid's shared Graphics and truncated to whole pixels by
            // ToSize.
            return _context.TreeGrid.Graphics.MeasureString(text, font).ToSize().Width;
        }

        public bool ContainsPosition(int viewX, int viewY)
        {
            var dimensions = _context.Dimensions;

            return viewX >= dimensions.Left && viewX < dimensions.Right && viewY >= dimensions.Top && viewY < dimensions.Bottom;
        }

        protected IList<PaintableObject> ChildObjects
        {
            get { return _childObjects; }
        }

        public virtual void Paint(Graphics graphics, Palette palette)
        {
            foreach (var paintableObject in ChildObjects)
            {
                paintableObject.Paint(graphics, palette);
            }
        }

        public virtual IDragOperation BeginDrag(int viewX, int viewY)
        {
            return null;
        }

        public virtual bool Click(int viewX, int viewY, ClickType clickType)
        {
            foreach (var paintableObject in ChildObjects)
            {
                // Children are tried in insertion order; the first one that contains the point and
                // reports the click handled ends the search, otherwise false is returned.
                if (paintableObject.ContainsPosition(viewX, viewY))
                {
                    if (paintableObject.Click(viewX, viewY, clickType))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public virtual void DoubleClick()
        {
        }

        public virtual Cursor GetCursor(int viewX, int viewY)
        {
            foreach (var paintableObject in ChildObjects)
            {
                // The first child containing the point decides the cursor, even when it returns
                // the default.
                if (paintableObject.ContainsPosition(viewX, viewY))
                {
                    return paintableObject.GetCursor(viewX, viewY);
                }
            }

            return Cursors.Default;
        }

        public virtual string GetToolTip(int viewX, int viewY)
        {
            foreach (var paintableObject in ChildObjects)
            {
                if (paintableObject.ContainsPosition(viewX, viewY))
                {
                    var childToolTip = paintableObject.GetToolTip(viewX, viewY);

                    // A child's null tooltip falls through to later children and finally to this
                    // object's own tooltip.
                    if (childToolTip != null)
                    {
                        return childToolTip;
                    }
                }
            }

            return _toolTip;
        }

    }
}
