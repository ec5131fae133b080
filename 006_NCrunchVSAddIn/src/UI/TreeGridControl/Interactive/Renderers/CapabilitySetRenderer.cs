/*
 * Paints a capability set as comma-joined text, falling back to a bracketed item count for long
 * lists. The text is rebuilt and measured against the cell width on every paint. A truncated
 * result sets the tooltip to the full text.
 */
using System.Drawing;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class CapabilitySetRenderer : TreeGridValueRenderer
	{
		private ConstrainedText _text;

		public override void Paint(Graphics graphics, Palette palette)
		{
			// A null value is painted as an empty set.
			CapabilitySet capabilitySet = ((CapabilitySet)_value) ?? new CapabilitySet();
			string text = capabilitySet.Values.JoinAsStrings(",");
			// A list whose joined text is longer than 30 characters shows only its count in
			// brackets.
			if (text.Length > 30)
			{
				text = "[" + capabilitySet.Values.Length + StringExtensions.PluraliseWhere(" Item", capabilitySet.Values.Length > 1) + "]";
			}
			_text = new ConstrainedText(graphics, new FormattedText(text), _context.Dimensions.Width, palette.Font);
			if (_text.IsTruncated)
			{
				ToolTip = text;
			}
			// Text is drawn 4 scaled units below the top of the cell.
			int val = _context.Scale(4);
			graphics.DrawString(_text.Text.ToString(), _context.Palette.Font, _context.Palette.ForegroundBrush, _context.Dimensions.Left, _context.Dimensions.Top + val);
		}
	}
}
