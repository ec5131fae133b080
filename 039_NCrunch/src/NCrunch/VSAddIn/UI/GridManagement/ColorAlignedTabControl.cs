/*
 * Tab control that paints itself entirely, using colors derived from one foreground/background
 * pair. The tab headers and the selected tab's page area are drawn by hand. Mouse movement tracks
 * which tab header is under the pointer, and a hovered tab is drawn with a deeper tint than the
 * selected tab. SetColors builds every brush and pen that paintObject uses, so it has to run
 * before the first paint. The constructor does this by calling it with the control's current
 * colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.GridManagement
{
    public class ColorAlignedTabControl : TabControl
    {
        private SolidBrush _backgroundBrush;
        private SolidBrush _foregroundBrush;
        private SolidBrush _tintedBrush;
        private Pen _tintedPen;
        private Pen _borderPen;
        private Color _alignedForeColor;
        private Brush _deepTintedBrush;
        private int? _mouseOverTabIndex;

        public ColorAlignedTabControl()
        {
            // UserPaint with AllPaintingInWmPaint sends all drawing through OnPaint, where
            // paintObject fills the whole client area itself.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SetColors(new LightweightColor(ForeColor.ToArgb()), new LightweightColor(BackColor.ToArgb()));
        }

        /// <summary>
        /// Left empty because paintObject already fills ClientRectangle, so a separate background
        /// pass is not needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => paintObject(e.Graphics), null);
            base.OnPaint(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            for (var i = 0; i < TabPages.Count; i++)
            {
                if (GetTabRect(i).Contains(e.X, e.Y))
                {
                    setMouseOverTab(i);
                    return;
                }
            }
            setMouseOverTab(null);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            setMouseOverTab(null);
        }

        /// <summary>
        /// Invalidates only when the hovered index actually changes, so moving within one tab, or
        /// over no tab, causes no repeated repaints.
        /// </summary>
        private void setMouseOverTab(int? tabIndex)
        {
            if (_mouseOverTabIndex != tabIndex)
            {
                _mouseOverTabIndex = tabIndex;
                Invalidate();
            }
        }

        private void paintObject(Graphics g)
        {
            g.FillRectangle(_backgroundBrush, ClientRectangle);

            for (var i = 0; i < TabPages.Count; i++)
            {
                var tab = TabPages[i];
                var tabRect = GetTabRect(i);

                var isSelected = SelectedTab == tab;

                // Hover is checked before selection, so a tab that is both hovered and selected
                // gets the deeper tint (20) rather than the selected tint (10).
                if (_mouseOverTabIndex == i)
                    g.FillRectangle(_deepTintedBrush, tabRect);
                else if (SelectedTab == tab)
                    g.FillRectangle(_tintedBrush, tabRect);
                else
                    g.FillRectangle(_backgroundBrush, tabRect);
                TextRenderer.DrawText(g, tab.Text, Font, tabRect, _alignedForeColor);
                g.DrawRectangle(_tintedPen, tabRect);

                if (isSelected)
                {
                    // The border starts 4 pixels below the header height: a 20-pixel-high tab
                    // rectangle puts the top line at y = 24, drawn with a 5-pixel pen.
                    var top = tabRect.Height + 4;
                    g.DrawLine(_borderPen, 0, top, Width, top);
                    g.DrawLine(_borderPen, 2, top, 2, Height);
                    g.DrawLine(_borderPen, Width - 2, top, Width - 2, Height);
                    g.DrawLine(_borderPen, 0, Height - 2, Width, Height - 2);
                }
            }
        }

        public void SetColors(LightweightColor foreColor, LightweightColor backColor)
        {
            // On the constructor's call every field is still null. Later calls dispose the
            // previous GDI objects before replacing them. Testing one field is enough because all
            // six are created together.
            if (_backgroundBrush != null)
            {
                _backgroundBrush.Dispose();
                _foregroundBrush.Dispose();
                _tintedBrush.Dispose();
                _tintedPen.Dispose();
                _deepTintedBrush.Dispose();
                _borderPen.Dispose();
            }

            _backgroundBrush = new SolidBrush(Color.FromArgb(backColor.ToArgb()));
            _foregroundBrush = new SolidBrush(Color.FromArgb(foreColor.ToArgb()));
            _tintedBrush = new SolidBrush(Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb()));
            _deepTintedBrush = new SolidBrush(Color.FromArgb(backColor.Tint(foreColor, 20).ToArgb()));
            // Both pens take the tinted brush's color, and the border pen is 5 pixels wide.
            _tintedPen = new Pen(_tintedBrush);
            _borderPen = new Pen(_tintedBrush,5f);
            _alignedForeColor = Color.FromArgb(foreColor.ToArgb());
        }
    }
}
