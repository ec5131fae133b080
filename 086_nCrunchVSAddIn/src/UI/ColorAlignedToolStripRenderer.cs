/*
 * A WinForms tool strip renderer that paints menus and drop-downs in a flat scheme of background,
 * selection and border colors, with item text in the given fore color. The constructor passes a
 * nested color table to the professional base renderer, so the base drawing routines pick up these
 * colors. Several overrides paint backgrounds directly, and some never call the base drawing at
 * all. The arrow color is worked out once, at construction, from the fore and background colors.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public class ColorAlignedToolStripRenderer : ToolStripProfessionalRenderer
    {
        private readonly Color _foreColor;
        private readonly Color _borderColor;
        /// <summary>
        /// Arrow color, computed once in the constructor. The other three fields hold the
        /// constructor arguments unchanged.
        /// </summary>
        private readonly Color _slightlyColoredForeground;
        private readonly Color _backgroundColor;

        /// <summary>
        /// The selection color goes only to the color table. The renderer's own overrides use the
        /// fore, background and border colors.
        /// </summary>
        public ColorAlignedToolStripRenderer(Color foreColor, Color backgroundColor, Color selectionColor, Color borderColor) : base(new ColorTable(backgroundColor, selectionColor, borderColor))
        {
            _borderColor = borderColor;
            _backgroundColor = backgroundColor;
            // Converts through ARGB integers to call Tint on the fore color with the background
            // color and 50, then converts back to a System.Drawing color for OnRenderArrow.
            var slightlyColoredForeground = new LightweightColor(foreColor.ToArgb());
            slightlyColoredForeground = slightlyColoredForeground.Tint(new LightweightColor(backgroundColor.ToArgb()), 50);
            _slightlyColoredForeground = Color.FromArgb(slightlyColoredForeground.ToArgb());

            _foreColor = foreColor;

            // Turns off the base renderer's rounded tool strip corners.
            RoundedEdges = false;
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var rectangle = new Rectangle(Point.Empty, e.Item.Size);
            // Only horizontal separators get a background fill before the base draws the line in
            // SeparatorDark and SeparatorLight, which are both the border color. Vertical
            // separators are drawn by the base alone.
            if (!e.Vertical)
            {
                using (Brush backgroundBrush = new SolidBrush(_backgroundColor))
                    e.Graphics.FillRectangle(backgroundBrush, rectangle);
            }
            base.OnRenderSeparator(e);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Every item's text uses the fore color, replacing whatever color the event args
            // arrived with.
            e.TextColor = _foreColor;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = _slightlyColoredForeground;
            base.OnRenderArrow(e);
        }

        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            // Anything that is not a drop-down item returns without drawing. The base background
            // routine is never called for any item.
            var parentMenuItem = e.Item as ToolStripDropDownItem;
            if (parentMenuItem == null)
                return;

            var rectangle = new Rectangle(Point.Empty, parentMenuItem.Size);

            // The background is filled unless the button is pressed, or is selected and has
            // drop-down items. For example, a selected button with no items gets the fill, while a
            // pressed one keeps what was already painted.
            if (!parentMenuItem.Pressed && (!parentMenuItem.Selected || !parentMenuItem.HasDropDownItems))
            {
                using (Brush backgroundBrush = new SolidBrush(_backgroundColor))
                    e.Graphics.FillRectangle(backgroundBrush, rectangle);
            }

            // The border is drawn on every drop-down item. Width and height shrink by one because
            // DrawRectangle covers width plus one pixels, which keeps the right and bottom edges
            // inside the item.
            using (Pen borderPen = new Pen(_borderColor))
                e.Graphics.DrawRectangle(borderPen, rectangle.X, rectangle.Y, rectangle.Width-1, rectangle.Height-1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var menuItem = e.Item;
            var bounds = new Rectangle(Point.Empty, menuItem.Size);

            // The base is not called, so the menu item background is only these flat fills: border
            // color when selected, background color otherwise. The table's MenuItemSelected is not
            // used here.
            if (menuItem.Selected)
            {
                using (var brush = new SolidBrush(_borderColor))
                    e.Graphics.FillRectangle(brush, bounds);
            }
            else
            {
                using (var brush = new SolidBrush(_backgroundColor))
                    e.Graphics.FillRectangle(brush, bounds);
            }
        }

        /// <summary>
        /// Supplies the base renderer's colors. Every override returns one of the three stored
        /// colors, and the begin, middle and end of most gradients share one color, so those
        /// gradients draw flat.
        /// </summary>
        private sealed class ColorTable : ProfessionalColorTable
        {
            private readonly Color _backgroundColor;
            private readonly Color _selectionColor;
            private readonly Color _borderColor;

            public ColorTable(Color backgroundColor, Color selectionColor, Color borderColor)
            {
                _borderColor = borderColor;
                _selectionColor = selectionColor;
                _backgroundColor = backgroundColor;

                UseSystemColors = true;
            }

            public override Color ImageMarginGradientBegin { get { return _backgroundColor; } }
            public override Color ImageMarginGradientEnd { get { return _backgroundColor; } }
            public override Color ImageMarginGradientMiddle { get { return _backgroundColor; } }
            public override Color ImageMarginRevealedGradientBegin { get { return _backgroundColor; } }
            public override Color ImageMarginRevealedGradientMiddle { get { return _backgroundColor; } }
            public override Color ImageMarginRevealedGradientEnd { get { return _backgroundColor; } }
            public override Color MenuItemSelected { get { return _selectionColor; } }
            public override Color MenuItemSelectedGradientBegin { get { return _selectionColor; } }
            public override Color MenuItemSelectedGradientEnd { get { return _selectionColor; } }
            public override Color MenuItemPressedGradientBegin { get { return _selectionColor; } }
            public override Color MenuItemPressedGradientEnd { get { return _selectionColor; } }
            public override Color MenuItemPressedGradientMiddle { get { return _selectionColor; } }
            public override Color ButtonPressedGradientBegin { get { return _selectionColor; } }
            public override Color ButtonPressedGradientEnd { get { return _selectionColor; } }
            public override Color ButtonSelectedHighlight { get { return _selectionColor; } }
            public override Color ButtonSelectedHighlightBorder { get { return _borderColor; } }
            public override Color ButtonSelectedGradientBegin { get { return _selectionColor; } }
            public override Color ButtonSelectedGradientMiddle { get { return _selectionColor; } }
            public override Color ButtonSelectedGradientEnd { get { return _selectionColor; } }
            public override Color ButtonSelectedBorder { get { return _selectionColor; } }
            public override Color ButtonPressedHighlight { get { return _selectionColor; } }
            public override Color ButtonPressedGradientMiddle { get { return _borderColor; } }
            public override Color ButtonCheckedHighlight { get { return _backgroundColor; } }
            public override Color ToolStripBorder { get { return _borderColor; } }
            public override Color MenuBorder { get { return _borderColor; } }
            public override Color GripDark { get { return _borderColor; } }
            public override Color GripLight { get { return _borderColor; } }
            public override Color MenuItemBorder { get { return _borderColor; } }
            public override Color MenuStripGradientBegin { get { return _borderColor; } }
            public override Color MenuStripGradientEnd { get { return _borderColor; } }
            public override Color SeparatorDark { get { return _borderColor; } }
            public override Color SeparatorLight { get { return _borderColor; } }
            public override Color ToolStripPanelGradientBegin { get { return _borderColor; } }
            public override Color ToolStripPanelGradientEnd { get { return _borderColor; } }
            public override Color ButtonPressedBorder { get { return _borderColor; } }
            public override Color ButtonPressedHighlightBorder { get { return _borderColor; } }
            public override Color ToolStripDropDownBackground { get { return _backgroundColor; } }
        }
    }
}
