/*
 * Draws an image in a grid cell and sizes its area to the image scaled by the context. It becomes
 * clickable, with a hand cursor, once an OnClick handler is attached.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public class PaintableImage : PaintableObject
{
    private readonly Image _image;

    /// <summary>
    /// The dimensions keep the context's top-left corner but take their width and height from the
    /// scaled image, replacing the cell size.
    /// </summary>
    public PaintableImage(Image image, GridContext context) :
        base(context.RespecifyDimensions(new Rectangle(
            context.Dimensions.Left, context.Dimensions.Top,
            context.Scale(image.Width), context.Scale(image.Height))))
    {
        _image = image;
    }

    public override void Paint(Graphics graphics, Palette palette)
    {
        base.Paint(graphics, palette);
        graphics.DrawImage(_image, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Width, _context.Dimensions.Height);
    }

    public string ToolTip
    {
        get { return _toolTip; }
        set { _toolTip = value; }
    }

    public override bool Click(int viewX, int viewY, ClickType clickType)
    {
        // Without a handler, the click goes to child objects as usual.
        if (OnClick == null)
            return base.Click(viewX, viewY, clickType);

        OnClick(this);

        return true;
    }

    public override Cursor GetCursor(int viewX, int viewY)
    {
        if (OnClick == null)
            return base.GetCursor(viewX, viewY);

        return Cursors.Hand;
    }

    public event PaintableButtonEventHandler OnClick;
}
