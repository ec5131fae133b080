/*
 * Paints any value as single-line text, with readable summaries for lists, fonts and selector
 * nodes. The display string is worked out on the first paint that has a value, and is then cached
 * in _text. The summary replaces _value itself.
 */
using System.Collections;
using System.Drawing;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.UI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class StringRenderer : TreeGridValueRenderer
	{
		private ConstrainedText _text;

		public override void Paint(Graphics graphics, Palette palette)
		{
			if (_text == null && _value != null)
			{
				// Lists collapse to a count: 0 items show nothing, 1 item shows "[1 item]", and 5
				// items show "[5 items]".
				if (_value is IList list)
				{
					int count = list.Count;
					if (count == 0)
					{
						_value = string.Empty;
					}
					else if (count == 1)
					{
						_value = "[1 item]";
					}
					else
					{
						_value = "[" + count + " items]";
					}
				}
				else if (_value is Font font)
				{
					_value = font.Name + ", " + font.Size + "pt, " + font.Style;
				}
				else if (_value is SelectorNode)
				{
					// The condition after "When " comes from SelectorNode's ToString.
					_value = "When " + _value;
				}
				_text = new ConstrainedText(graphics, new FormattedText(_value.ToString()), _context.Dimensions.Width, palette.Font);
				if (_text.IsTruncated)
				{
					ToolTip = _value.ToString();
				}
			}
			int val = _context.Scale(4);
			// A null value never builds _text, so this check also keeps Text from being read on
			// null.
			if (_value != null)
			{
				graphics.DrawString(_text.Text.ToString(), _context.Palette.Font, _context.Palette.ForegroundBrush, _context.Dimensions.Left, _context.Dimensions.Top + val);
			}
		}
	}
}
