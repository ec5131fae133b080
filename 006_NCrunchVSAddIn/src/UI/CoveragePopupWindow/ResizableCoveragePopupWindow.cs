using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// A popup the user can resize by dragging the right edge, the bottom edge or the bottom-right
    /// corner of the panel that fills it.
    /// </summary>
    public class ResizableCoveragePopupWindow : CoveragePopupWindow
    {
        private const int GripSize = 6;
        private Point _dragStart;
        private Size _sizeAtDragStart;
        private Cursor _dragCursor;

        protected ResizableCoveragePopupWindow()
        {
        }

        public ResizableCoveragePopupWindow(ICoveragePopup hostPopup) : base(hostPopup)
        {
        }

        protected void ApplyResizeEvents(Control panel)
        {
            panel.MouseMove += (sender, e) =>
            {
                if (_dragCursor != null)
                {
                    var offset = new Size(Cursor.Position.X - _dragStart.X, Cursor.Position.Y - _dragStart.Y);
                    if (_dragCursor != Cursors.SizeNS)
                        Width = _sizeAtDragStart.Width + offset.Width;
                    if (_dragCursor != Cursors.SizeWE)
                        Height = _sizeAtDragStart.Height + offset.Height;
                    return;
                }

                panel.Cursor = gripCursor(panel, e.Location) ?? Cursors.Default;
            };
            panel.MouseDown += (sender, e) =>
            {
                _dragCursor = e.Button == MouseButtons.Left ? gripCursor(panel, e.Location) : null;
                _dragStart = Cursor.Position;
                _sizeAtDragStart = Size;
            };
            panel.MouseUp += (sender, e) => _dragCursor = null;
        }

        private static Cursor gripCursor(Control panel, Point location)
        {
            var onRightEdge = location.X >= panel.Width - GripSize;
            var onBottomEdge = location.Y >= panel.Height - GripSize;
            if (onRightEdge && onBottomEdge)
                return Cursors.SizeNWSE;
            if (onRightEdge)
                return Cursors.SizeWE;
            if (onBottomEdge)
                return Cursors.SizeNS;
            return null;
        }
    }
}
