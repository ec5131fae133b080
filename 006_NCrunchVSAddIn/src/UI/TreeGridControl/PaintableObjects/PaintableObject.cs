/*
 * Base for anything drawn in the tree grid: each object holds a GridContext with its rectangle and
 * owns a list of child objects. Paint visits every child in order. Click, cursor and tooltip
 * queries are routed to the children whose rectangle contains the point, so subclasses extend
 * behaviour by calling the base method before or after their own work.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public abstract class PaintableObject
{
    public PaintableObject(GridContext context)
    {
        _context = context;
        ChildObjects = new List<PaintableObject>();
    }

    public GridContext Context
    {
        get { return _context; }
    }

    protected int MeasureTextLength(string text, Font font)
    {
        return _context.TreeGrid.Graphics.MeasureString(text, font).ToSize().Width;
    }

    /// <summary>
    /// The test is half-open: Left and Top are inside, Right and Bottom are not. With Left 0 and
    /// width 4, x 3 hits and x 4 misses.
    /// </summary>
    public bool ContainsPosition(int viewX, int viewY)
    {
        if (viewX < _context.Dimensions.Left)
            return false;
        if (viewX >= _context.Dimensions.Right)
            return false;
        if (viewY < _context.Dimensions.Top)
            return false;
        if (viewY >= _context.Dimensions.Bottom)
            return false;

        return true;
    }

    protected IList<PaintableObject> ChildObjects { get; private set; }

    public virtual void Paint(Graphics graphics, Palette palette)
    {
        foreach (PaintableObject childObject in ChildObjects)
            childObject.Paint(graphics, palette);
    }

    public virtual IDragOperation BeginDrag(int viewX, int viewY)
    {
        return null;
    }

    public virtual bool Click(int viewX, int viewY, ClickType clickType)
    {
        // Each child under the point is tried in list order, and the first one that returns true
        // ends the search.
        foreach (PaintableObject childObject in ChildObjects)
        {
            if (childObject.ContainsPosition(viewX, viewY))
            {
                if (childObject.Click(viewX, viewY, clickType))
                    return true;
            }
        }

        return false;
    }

    public virtual void DoubleClick()
    {
    }

    public virtual Cursor GetCursor(int viewX, int viewY)
    {
        foreach (PaintableObject childObject in ChildObjects)
        {
            if (childObject.ContainsPosition(viewX, viewY))
                return childObject.GetCursor(viewX, viewY);
        }

        return Cursors.Default;
    }

    /// <summary>
    /// The deepest non-null tooltip wins; this object's own text is only a fallback and may be
    /// null.
    /// </summary>
    public virtual string GetToolTip(int viewX, int viewY)
    {
        foreach (PaintableObject childObject in ChildObjects)
        {
            if (childObject.ContainsPosition(viewX, viewY))
            {
                string result = childObject.GetToolTip(viewX, viewY);

                if (result != null)
                    return result;
            }
        }

        return _toolTip;
    }

    protected GridContext _context;
    protected string _toolTip;
}
