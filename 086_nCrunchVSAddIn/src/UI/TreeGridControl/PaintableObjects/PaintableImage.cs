/*
 * Draws an image stretched to its grid rectangle. When a click handler is subscribed, it handles
 * clicks and shows a hand cursor; otherwise it falls back to base child dispatch.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    using System.Drawing;
    using System.Windows.Forms;

    public partial class PaintableImage : PaintableObject
    {
        private readonly Image _image;

        public override void Paint(Graphics graphics, Palette palette)
        {
            base.Paint(graphics, palette);
            // Children paint first, then the image is drawn at the context's full width and
            // height.
            graphics.DrawImage(_image, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Width, _context.Dimensions.Height);
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set { _toolTip = value; }
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // Any subscriber makes the click count as handled, which stops further dispatch.
            if (_onClick != null)
            {
                _onClick.Invoke(this);
                return true;
            }

            return base.Click(viewX, viewY, clickType);
        }

        public override Cursor GetCursor(int viewX, int viewY)
        {
            if (_onClick != null)
            {
                return Cursors.Hand;
            }

            return base.GetCursor(viewX, viewY);
        }

        private PaintableButtonEventHandler _onClick;

        public event PaintableButtonEventHandler OnClick
        {
            add { _onClick += value;  }
            remove { _onClick -= value; }
        }
    }
}
