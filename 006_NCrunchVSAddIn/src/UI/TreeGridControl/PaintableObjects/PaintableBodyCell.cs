/*
 * Paints a read-only body cell showing the column's value for the row, either as a checkbox or as
 * text fitted to the cell width. When the text had to be cut short, the cell's tooltip holds the
 * full value.
 */
using nCrunch.Client.UI.TreeGridControl;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableBodyCell : PaintableRowObject
    {
        private readonly ConstrainedText _cellText;

        public PaintableBodyCell(GridContext context)
            : base(context)
        {
            var content = context.Column.GetValue(context.Row);

            if (context.Column.IsCheckbox)
            {
                var padding = _context.Scale(4);

                // The value's text must be one that bool.Parse accepts. The checkbox is kept only
                // when its right edge stays inside the cell.
                var checkbox = new PaintableCheckbox(_context.RespecifyDimensions(new Rectangle(_context.Dimensions.Left + padding, _context.Dimensions.Top + padding, _context.Dimensions.Width, _context.Dimensions.Height)),
                    bool.Parse(content.ToString()));

                if (checkbox.Context.Dimensions.Right < _context.Dimensions.Right)
                    ChildObjects.Add(checkbox);
            }
            else
            {
                _cellText = new ConstrainedText(_context.TreeGrid.Graphics, content, context.Dimensions.Width,
                                                _font);

                // A trailing ellipsis marks text that did not fit.
                if (_cellText.Text.ToString().EndsWith("..."))
                    _toolTip = content.ToString();
            }
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);

            var padding = _context.Scale(4);

            // _cellText is only built for non-checkbox columns, hence this guard.
            if (!_context.Column.IsCheckbox)
                _cellText.Text.Draw(graphics, _brush, _font, _context.Dimensions.Left, _context.Dimensions.Top + padding, palette.Background);

            paintCellBoundaries(graphics, palette);
        }
    }
}
