/*
 * Puts a padded separator on the strip. It has no text, image or action, and cannot be toggled
 * from the visibility popup.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
	public class SeparatorMenuOption : ToolWindowMenuOptionBase
	{
		public SeparatorMenuOption()
		{
			AllowVisibilityChange = false;
		}

		public override void ToolWindowMenuCreated()
		{
			var separator = new ToolStripSeparator { Margin = new Padding(5, 0, 5, 0) };
			separator.MouseUp += ToolWindowOnMouseUp;

			_toolMenuItem = separator;
		}

		protected override string GetOptionText()
		{
			return string.Empty;
		}

		protected override int GetOptionImageIndex()
		{
			// -1 makes GetToolMenuImage return null and makes the base RefreshMenuItemVisibleState
			// return early.
			return -1;
		}

		protected override void OptionSelected(object sender, EventArgs e)
		{
			// Nothing to do, since a separator is selected
		}
	}
}
