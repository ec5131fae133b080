/*
 * Paints a cell value as single-line text. Lists become item counts, fonts become a name, size and
 * style summary, and selector nodes get a prefix. The conversion and the fitting to the cell width
 * happen once, on the first paint with a value; later paints redraw the cached text.
 */
using System.Collections;
using System.Drawing;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Model.UI;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;


namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class StringRenderer : TreeGridValueRenderer
	{
		private ConstrainedText _constrainedText;

		public override void Paint(Graphics graphics, Palette palette)
		{
		    // The conversion overwrites _value, so it must run only once. The null check on
		    // _constrainedText ensures this.
		    if (_constrainedText == null && _value != null)
		    {
		        if (_value is IList)
		        {
		            // For example, 0 items shows empty text, 1 shows "1 item" and 3 shows "[3
		            // items]".
		            int count = ((IList) _value).Count;
		            if (count == 0)
		                _value = string.Empty;
                    else if (count == 1)
                        _value = "1 item";
		            else
		                _value = "[" + count + " items]";
		        }
                else if (_value is Font)
                {
                    Font font = (Font)_value;

                    _value = font.Name + " " + font.Size + "pt " + font.Style;
                }
                else if (_value is SelectorNode)
                {
                    _value = "[Selector defined] " + _value;
                }

                _constrainedText = new ConstrainedText(graphics, new FormattedText(_value.ToString()), _context.Dimensions.Width, palette.Font);

		        // The tooltip keeps the full converted text when the cell shows it truncated.
		        if (_constrainedText.IsTruncated)
		            ToolTip = _value.ToString();
            }
		    
		    int inlineControlInset = _context.Scale(4);
		    if (_value != null)
		    {
		        graphics.DrawString(_constrainedText.Text.ToString(), _context.Palette.Font, _context.Palette.ForegroundBrush,
		                            _context.Dimensions.Left,
		                            _context.Dimensions.Top + inlineControlInset);
		    }
        }
	}
}
