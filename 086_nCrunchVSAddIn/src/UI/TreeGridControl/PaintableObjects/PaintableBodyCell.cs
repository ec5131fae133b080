/*
 * Paints a read-only body cell. It shows the column's formatted value as width-constrained text,
 * or, for checkbox columns, a clickable checkbox image whose state is parsed from that value. When
 * the text is cut to fit, the full value becomes its tooltip.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.UI;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableBodyCell : PaintableRowObject
    {
        public PaintableBodyCell(GridContext context) : base(context)
        {
            var formattedText = context.Column.GetValue(context.Row);

            if (context.Column.IsCheckbox)
            {
                const int inset = 4;

                // The value text must parse as a boolean; anything else makes Boolean.Parse throw.
                var checkbox = new PaintableCheckbox(
                    _context.RespecifyDimensions(
                        new Rectangle(
                            _context.Dimensions.Left + _context.Scale(inset),
                            _context.Dimensions.Top + _context.Scale(inset),
                            _context.Dimensions.Width,
                            _context.Dimensions.Height)),
                            Boolean.Parse(formattedText.ToString()));
                // The checkbox is added only when its right edge falls inside the cell, so a
                // column that is too narrow shows none.
                if (checkbox.Context.Dimensions.Right < _context.Dimensions.Right)
                    ChildObjects.Add(checkbox);
            }
            else
            {
                _constrainedText = new ConstrainedText(_context.TreeGrid.Graphics, formattedText, _context.Dimensions.Width, _font);
                // A trailing "..." is taken as the sign that the text was cut, so the full value
                // is kept as the tooltip.
                if (_constrainedText.Text.ToString().EndsWith("..."))
                    _toolTip = formattedText.ToString();
            }
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);

            // Text is drawn 4 scaled pixels below the top; checkbox cells are drawn through their
            // child image in base.Paint.
            var inset = _context.Scale(4);
            if (!_context.Column.IsCheckbox)
            {
                _constrainedText.Text.Draw(graphics, _brush, _font, _context.Dimensions.Left, _context.Dimensions.Top + inset, palette.Background);
            }
            paintCellBoundaries(graphics, palette);
        }

        private readonly ConstrainedText _constrainedText;
    }
}
