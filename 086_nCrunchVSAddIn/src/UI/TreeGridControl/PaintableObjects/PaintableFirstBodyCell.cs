/*
 * Builds and paints the first body cell of a tree-grid row, laying it out left to right: nesting
 * indent, an optional expand/collapse glyph, primary and secondary row images, a checkbox for
 * checkbox columns, and then either a renderer-drawn child cell or constrained text with an
 * optional annotation. A single running x position is passed by reference through renderExpander
 * and renderImages, and each one advances it by the width it uses. The final x fixes where text
 * starts. Paint later fills the background, lets child objects draw, and then draws text,
 * annotation, borders and focus lines from the state the constructor stored. Pointer handling uses
 * the secondary image's recorded x range for a hand cursor and a click callback.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Client.UI;
    using Common;
    using nCrunch.Client.UI.TreeGridControl;

    public class PaintableFirstBodyCell : PaintableRowObject
    {
        /// <summary>
        /// Absolute x where text, the checkbox or the renderer child begins: the running layout
        /// position after indent, expander and images, plus 3 px.
        /// </summary>
        private readonly int _textNestValue;
        /// <summary>
        /// Absolute x of the annotation, assigned only when an annotation is considered for
        /// display.
        /// </summary>
        private readonly int _annotationNestValue;
        private readonly FormattedText _cellDisplayText;
        /// <summary>
        /// Null unless the row's annotation fits in the width left after the text; Paint draws no
        /// annotation when it is null.
        /// </summary>
        private readonly string _annotationToDisplay;
        /// <summary>
        /// Horizontal hit range of the secondary image, left inclusive and right exclusive, read by
        /// GetCursor and Click. Both stay 0 when no secondary image is placed, so no x falls inside
        /// the range.
        /// </summary>
        private int _secondaryImageLeft;
        private int _secondaryImageRight;
        private readonly bool _secondaryImageCanClick;

        public PaintableFirstBodyCell(GridContext context, int nestLevel, int leftMargin = 5, bool drawExpander = true)
            : base(context)
        {
            // Each nest level indents by two thirds of a line height. For example, LineHeight 20
            // gives 13.2 px per level, so nest level 2 with Left 0 and the default margin 5 starts
            // at (int)(26.4 + 5) = 31.
            double childOffset = _context.TreeGrid.LineHeight * 0.66;

            var nextX = (int)(_context.Dimensions.Left + (nestLevel * childOffset) + leftMargin);

            // The expander step advances x by 16 scaled px even for childless rows, so sibling
            // text lines up; continuing the example, 31 becomes 47.
            if (drawExpander)
            {
                renderExpander(_context.TreeGrid, ref nextX);
            }

            // Images sit 2 px below the cell top, and each placed or reserved image adds 18 scaled
            // px. With two images, x goes from 47 to 83, and text starts at 86.
            renderImages(_context.TreeGrid, _context.Row, ref nextX, _context.Dimensions.Top + 2);
            _secondaryImageCanClick = _context.Row.CanClickSecondaryImage;

            _textNestValue = nextX + 3;

            var value = _context.Column.GetValue(_context.Row);

            if (_context.Column.IsCheckbox)
            {
                var checkboxOffset = _context.Scale(4);
                // The column value must parse as a boolean, or bool.Parse throws; the checkbox is
                // kept only if its right edge lies inside the cell.
                var checkbox = new PaintableCheckbox(_context.RespecifyDimensions(new Rectangle(_textNestValue + checkboxOffset, _context.Dimensions.Top + checkboxOffset, 0, 0)), bool.Parse(value.ToString()));

                if (checkbox.Context.Dimensions.Right < _context.Dimensions.Right)
                {
                    ChildObjects.Add(checkbox);
                }
            }

            // Relative time span columns hand all value drawing to a RenderableBodyCell child that
            // fills the rest of the cell from the nesting plus 4 scaled px. No display text is
            // kept, so Paint skips text, and the annotation stays null.
            if (_context.Column.IsRelativeTimeSpan)
            {
                var offset = _context.Scale(4);
                var cellContext = _context.RespecifyDimensions(new Rectangle(_textNestValue + offset, _context.Dimensions.Top, _context.Dimensions.Width - _textNestValue - offset, _context.Dimensions.Height));
                ChildObjects.Add(new RenderableBodyCell(cellContext));
            }
            else
            {
                var measuredTextLength = 0;

                // Empty values skip measurement, leaving measuredTextLength at 0 so any annotation
                // starts just after the nesting.
                if (value.Length == 0)
                {
                    _cellDisplayText = value;
                }
                else
                {
                    // ConstrainedText fits the value into the width remaining after the nesting
                    // and reports both the text to show and its measured width.
                    var displayText = new ConstrainedText(_context.TreeGrid.Graphics, value, context.Dimensions.Width - _textNestValue + 5, _font);

                    measuredTextLength = displayText.TextLength;
                    _cellDisplayText = displayText.Text;
                }

                // A trailing ellipsis is taken as the sign that ConstrainedText shortened the
                // value.
                var textIsTruncated = _cellDisplayText.ToString().EndsWith("…");

                // When the shown text is shortened or empty, the full value becomes the tooltip so
                // hovering reveals what the cell cannot show.
                if (textIsTruncated || _cellDisplayText.Length == 0)
                {
                    _toolTip = value.ToString();
                }

                // Annotations are suppressed for truncated text. They are shown only when their
                // width in the palette font is strictly less than the space from 4 scaled px after
                // the text to the cell width.
                if (!textIsTruncated && _context.Row.Annotation != null)
                {
                    _annotationNestValue = _textNestValue + measuredTextLength + _context.Scale(4);

                    var annotationWidthAvailable = _context.Dimensions.Width - _annotationNestValue;

                    if (MeasureTextLength(_context.Row.Annotation, _context.Palette.Font) < annotationWidthAvailable)
                    {
                        _annotationToDisplay = _context.Row.Annotation;
                    }
                }
            }
        }

        public int TextNesting
        {
            get { return _textNestValue; }
        }

        private void renderExpander(TreeGrid context, ref int nextX)
        {
            // The chosen bitmap only feeds the vertical centring below; the expander child is
            // created without it.
            var expanderBitmap = _context.Row.IsExpanded ? CachedTreeGridResources.Minus : CachedTreeGridResources.Plus;
            var expanderWidth = (int)(16 * context.ScalingFactor);

            // Only rows with children get an expander, and only when it fits within the cell
            // width.
            var rowHasChildren = _context.Row.ChildRows.Any();

            if (rowHasChildren)
            {
                // Centres the scaled bitmap vertically: with height 20 and a 10 px bitmap at scale
                // 1, y is Top + 10 - 5 = Top + 5.
                var expanderY = _context.Dimensions.Top + ((_context.Dimensions.Height / 2) - ((int)(expanderBitmap.Height * context.ScalingFactor) / 2));

                if (_context.Dimensions.Width >= nextX + expanderWidth)
                {
                    ChildObjects.Add(new PaintableExpander(_context.RespecifyDimensions(new Rectangle(nextX, expanderY, 0, 0))));
                }
            }

            // Advances x whether or not an expander was added.
            nextX = nextX + expanderWidth;
        }

        private void renderImages(TreeGrid context, TreeGridRow row, ref int nextX, int imageY)
        {
            // Without a primary image list, nothing is placed or reserved, secondary images
            // included.
            if (context.TreeImagesPrimary == null)
            {
                return;
            }

            var imageWidth = (int)(18 * context.ScalingFactor);

            if (context.TreeImagesPrimary != null)
            {
                // A negative index, or an image that would not fit, places nothing. Space is still
                // consumed when the row reserves image slots, keeping text aligned across rows.
                if (row.PrimaryImageIndex >= 0 && _context.Dimensions.Width >= nextX + imageWidth)
                {
                    var primaryImage = new PaintableImage(context.CachedTreeImagesPrimary.GetImage(row.PrimaryImageIndex), _context.RespecifyDimensions(nextX, imageY));
                    primaryImage.ToolTip = row.PrimaryImageToolTip;

                    ChildObjects.Add(primaryImage);
                    nextX = nextX + imageWidth;
                }
                else if (row.ReserveImageSpaces)
                {
                    nextX = nextX + imageWidth;
                }
            }

            if (context.TreeImagesSecondary != null)
            {
                if (row.SecondaryImageIndex >= 0 && _context.Dimensions.Width >= nextX + imageWidth)
                {
                    // Records a clickable range 16 scaled px wide inside the 18 px slot the image
                    // occupies.
                    _secondaryImageLeft = nextX;
                    _secondaryImageRight = nextX + (int) (16*_context.TreeGrid.ScalingFactor);

                    var secondaryImage = new PaintableImage(context.CachedTreeImagesSecondary.GetImage(row.SecondaryImageIndex), _context.RespecifyDimensions(_secondaryImageLeft, imageY));
                    ChildObjects.Add(secondaryImage);

                    nextX = nextX + imageWidth;
                }
                else if (row.ReserveImageSpaces)
                {
                    nextX = nextX + imageWidth;
                }
            }
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            Rectangle dimensions;
            int left;

            // Without a custom background brush, the fill starts 2 px before the text nesting and
            // leaves the indent, expander and image area unfilled; with one, the fill starts at
            // the cell's left.
            if (_backgroundBrush == null)
            {
                dimensions = _context.Dimensions;
                left = dimensions.Left + _textNestValue - 2;
            }
            else
            {
                dimensions = _context.Dimensions;
                left = dimensions.Left;
            }

            drawBackground(graphics, palette, new Rectangle(left, dimensions.Top, dimensions.Width, dimensions.Height));

            // Child objects such as the expander, images, checkbox or renderer cell paint over the
            // background before the text.
            base.Paint(graphics, palette);

            if (!_context.Column.IsCheckbox)
            {
                // Text is drawn only for plain text columns, 4 px below the top, with the palette
                // background passed to Draw.
                if (!_context.Column.IsRelativeTimeSpan && _cellDisplayText.Length > 0)
                {
                    _cellDisplayText.Draw(graphics, _brush, _font, dimensions.Left + _textNestValue, dimensions.Top + 4, palette.Background);
                }
            }

            if (_annotationToDisplay != null)
            {
                graphics.DrawString(_annotationToDisplay, palette.AnnotationFont, palette.Faded50Brush, _annotationNestValue, dimensions.Top + 4);
            }

            // Borders run down the left edge from the fill start and along the top and bottom to
            // the right edge; no right edge is drawn here.
            if (_textNestValue < dimensions.Width && _context.TreeGrid.DrawCellBorder)
            {
                graphics.DrawLine(palette.Faded75Pen, left, dimensions.Top, left, dimensions.Bottom);
                graphics.DrawLine(palette.Faded75Pen, left, dimensions.Top, dimensions.Right, dimensions.Top);
                graphics.DrawLine(palette.Faded75Pen, left, dimensions.Bottom, dimensions.Right, dimensions.Bottom);
            }

            // The focused row gets a vertical focus line at the fill start, joined by the
            // horizontal lines from paintRowSelectedLine.
            if (_context.Row == _context.TreeGrid.FocusedRow && _context.TreeGrid.DrawHighlightedSelectedRow)
            {
                graphics.DrawLine(palette.FadedFocusPen, left, dimensions.Top + 1, left, dimensions.Bottom - 1);
            }

            paintRowSelectedLine(graphics, palette, left);
        }

        public override Cursor GetCursor(int viewX, int viewY)
        {
            // Pointing at the secondary image shows a hand cursor only when the row allows
            // clicking it; elsewhere child objects decide.
            if (_secondaryImageCanClick)
            {
                if (viewX >= _secondaryImageLeft && viewX < _secondaryImageRight)
                {
                    return Cursors.Hand;
                }
            }

            return base.GetCursor(viewX, viewY);
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // Hitting the secondary image raises the grid's callback, and the click still passes
            // through base handling, so focus and selection also change.
            if (_secondaryImageCanClick)
            {
                if (viewX >= _secondaryImageLeft && viewX < _secondaryImageRight)
                {
                    _context.TreeGrid.InvokeSecondaryImageClick();
                }
            }

            return base.Click(viewX, viewY, clickType);
        }
    }
}
