/*
 * Paints a capability set cell as its values joined with " or ", or as a bracketed count when that
 * text is long. A null value paints as an empty set. The text is rebuilt and fitted to the cell
 * width on every paint.
 */
using System.Drawing;
using nCrunch.Client.Model.UI;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;


namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
    public class CapabilitySetRenderer : TreeGridValueRenderer
    {
        private ConstrainedText _constrainedText;

        public override void Paint(Graphics graphics, Palette palette)
        {
            var capabilitySet = (CapabilitySet) _value ?? new CapabilitySet();

            var text = capabilitySet.Values.JoinAsStrings(" or ");
            // Over 30 characters switches to a count. For example, three values that join to 40
            // characters show a bracketed 3 with "capability", pluralised because the count is
            // above 1.
            if (text.Length > 30)
                text = "[" + capabilitySet.Values.Length + " capability".PluraliseWhere(capabilitySet.Values.Length > 1) + "]";

            _constrainedText = new ConstrainedText(graphics, new FormattedText(text), _context.Dimensions.Width, palette.Font);
            // When the text is cut to fit the cell, the tooltip carries the full text.
            if (_constrainedText.IsTruncated)
                ToolTip = text;

            int inlineControlInset = _context.Scale(4);
            graphics.DrawString(_constrainedText.Text.ToString(), _context.Palette.Font, _context.Palette.ForegroundBrush,
                                _context.Dimensions.Left,
                                _context.Dimensions.Top + inlineControlInset);
        }
    }
}
