/*
 * Paints tool strips and menus with four caller-supplied colours instead of the stock professional
 * look. The constructor hands a nested colour table to the base renderer, mapping each colour slot
 * to background, selection or border. Text, arrows, separators, drop-down button backgrounds and
 * menu item backgrounds are then painted directly by the overrides. The selection colour lives
 * only in that table, so the fill for selected menu items comes from the border colour instead.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public class ColorAlignedToolStripRenderer : ToolStripProfessionalRenderer
    {
        readonly Color _foreColor;
        readonly Color _midRangeColor;
        readonly Color _backgroundColor;
        readonly Color _borderColor;

        /// <summary>
        /// The border colour is given to the table twice, as border and as selection border, so
        /// selected buttons are outlined in the same colour as everything else.
        /// </summary>
        public ColorAlignedToolStripRenderer(Color foreColor, Color backgroundColor, Color borderColor, Color selectionColor)
            : base(new Colors(backgroundColor, selectionColor, borderColor, borderColor))
        {
            _foreColor = foreColor;
            _backgroundColor = backgroundColor;
            _borderColor = borderColor;
            // Arrows use the foreground tinted halfway towards the background, so they look softer
            // than item text.
            _midRangeColor = Color.FromArgb(new nCrunch.Core.LightweightColor(foreColor.ToArgb()).Tint(new nCrunch.Core.LightweightColor(backgroundColor.ToArgb()), 50).ToArgb());
            // Gives the strip square corners instead of the rounded ones the professional renderer
            // draws by default.
            RoundedEdges = false;
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Horizontal separators get their whole item area filled with background first, and
            // the base then draws the line over it; vertical separators are left to the base
            // alone.
            if (!e.Vertical)
            {
                Rectangle rectangle = new Rectangle(Point.Empty, e.Item.Size);
                using (Brush brush = new SolidBrush(_backgroundColor))
                    e.Graphics.FillRectangle(brush, rectangle);
            }

            base.OnRenderSeparator(e);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Item text always uses the foreground colour, whatever the item's own setting.
            e.TextColor = _foreColor;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = _midRangeColor;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// The base is never called here, so items that aren't drop-down items get no background or
        /// border at all.
        /// </summary>
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            ToolStripDropDownItem item = e.Item as ToolStripDropDownItem;
            if (item != null)
            {
                Rectangle bounds = new Rectangle(Point.Empty, item.Size);
                if (!item.Pressed)
                {
                    // The fill is skipped while the item is pressed, or while it is selected and
                    // has children; a selected item with no children still gets the background
                    // fill.
                    if (!item.Selected || !item.HasDropDownItems)
                    {
                        using (Brush brush = new SolidBrush(_backgroundColor))
                            e.Graphics.FillRectangle(brush, bounds);
                    }
                }

                // One pixel is taken off the width and height because the outline covers one pixel
                // more than the size given: on an 80x24 item it spans x 0 to 79 and y 0 to 23.
                using (Pen borderPen = new Pen(_borderColor))
                    e.Graphics.DrawRectangle(borderPen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            }
        }

        /// <summary>
        /// The whole item rectangle is filled from its own origin, and since the base isn't called
        /// the table's selection colour is never used here.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var item = e.Item;
            Rectangle rectangle = new Rectangle(Point.Empty, item.Size);
            if (item.Selected)
            {
                using (SolidBrush brush = new SolidBrush(_borderColor))
                    e.Graphics.FillRectangle(brush, rectangle);
            }
            else
            {
                using (SolidBrush brush = new SolidBrush(_backgroundColor))
                    e.Graphics.FillRectangle(brush, rectangle);
            }
        }

        /// <summary>
        /// Maps the professional renderer's colour slots onto background, selection or border;
        /// slots not overridden fall back to the base table.
        /// </summary>
        private class Colors : ProfessionalColorTable
        {
            readonly Color _selectionColor;
            readonly Color _borderColor;
            private readonly Color _backgroundColor;
            private readonly Color _selectionBorderColor;

            public Colors(Color backgroundColor, Color selectionColor, Color borderColor, Color selectionBorderColor)
            {
                _backgroundColor = backgroundColor;
                _borderColor = borderColor;
                _selectionColor = selectionColor;
                _selectionBorderColor = selectionBorderColor;
                UseSystemColors = true;
            }

            /// <summary>
            /// The image margin beside menu items matches the background in normal and revealed
            /// states alike.
            /// </summary>
            public override Color ImageMarginGradientBegin => _backgroundColor;

            public override Color ImageMarginGradientEnd => _backgroundColor;

            public override Color ImageMarginGradientMiddle => _backgroundColor;

            public override Color ImageMarginRevealedGradientBegin => _backgroundColor;

            public override Color ImageMarginRevealedGradientMiddle => _backgroundColor;

            public override Color ImageMarginRevealedGradientEnd => _backgroundColor;

            /// <summary>
            /// Selected and pressed menu items, and the button states below, use the selection
            /// colour.
            /// </summary>
            public override Color MenuItemSelected => _selectionColor;

            public override Color MenuItemSelectedGradientBegin => _selectionColor;

            public override Color MenuItemSelectedGradientEnd => _selectionColor;

            public override Color MenuItemPressedGradientBegin => _selectionColor;

            public override Color MenuItemPressedGradientEnd => _selectionColor;

            public override Color MenuItemPressedGradientMiddle => _selectionColor;

            public override Color ButtonPressedGradientBegin => _selectionColor;

            public override Color ButtonPressedGradientEnd => _selectionColor;

            public override Color ButtonSelectedHighlight => _selectionColor;

            public override Color ButtonSelectedHighlightBorder => _borderColor;

            public override Color ButtonSelectedGradientBegin => _selectionColor;

            public override Color ButtonSelectedGradientMiddle => _selectionColor;

            public override Color ButtonSelectedGradientEnd => _selectionColor;

            public override Color ButtonSelectedBorder => _selectionBorderColor;

            public override Color ButtonPressedHighlight => _selectionColor;
            
            /// <summary>
            /// This middle stop uses the border colour while the other pressed gradient stops use
            /// selection, so a pressed button shows a border-coloured middle band.
            /// </summary>
            public override Color ButtonPressedGradientMiddle => _borderColor;

            /// <summary>
            /// Checked buttons show no highlight distinct from the background.
            /// </summary>
            public override Color ButtonCheckedHighlight => _backgroundColor;

            public override Color ToolStripBorder => _borderColor;

            public override Color MenuBorder => _borderColor;

            public override Color GripDark => _borderColor;

            public override Color GripLight => _borderColor;

            public override Color MenuItemBorder => _borderColor;

            /// <summary>
            /// The menu strip and tool strip panel backgrounds are painted with the border colour,
            /// not the background.
            /// </summary>
            public override Color MenuStripGradientBegin => _borderColor;

            public override Color MenuStripGradientEnd => _borderColor;

            public override Color SeparatorDark => _borderColor;

            public override Color SeparatorLight => _borderColor;

            public override Color ToolStripPanelGradientBegin => _borderColor;

            public override Color ToolStripPanelGradientEnd => _borderColor;

            public override Color ButtonPressedBorder => _borderColor;

            public override Color ButtonPressedHighlightBorder => _borderColor;

            /// <summary>
            /// Drop-down menus keep the background colour, matching the item fills drawn by the
            /// renderer.
            /// </summary>
            public override Color ToolStripDropDownBackground => _backgroundColor;
        }
    }
}
