/*
 * Draws a toolbar button that opens the option-visibility popup, using its own painting. It fills
 * the button with a faded background, highlighted while the cursor is over it, and centres the
 * image. A left click opens the popup through OptionSelected, and a right click opens it through
 * the base mouse-up handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
	public class CustomiseTestsStripMenuOption : ToolWindowMenuOptionBase
	{
		private readonly int _optionImageIndex;

		public CustomiseTestsStripMenuOption (int optionImageIndex)
		{
			// Hidden from the visibility popup, so this option is always there to bring back
			// options that were hidden.
			AllowVisibilityChange = false;
			_optionImageIndex = optionImageIndex;
		}

		public override void ToolWindowMenuCreated()
		{
			_toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex())) { ToolTipText = GetOptionText(), ImageTransparentColor = Color.White };
			_toolMenuItem.Paint += toolMenuItemOnPaint;
			_toolMenuItem.MouseUp += ToolWindowOnMouseUp;
		}

		private void toolMenuItemOnPaint(object sender, PaintEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(
				() => {
					var colorPalette = new Palette(_menuOptions.ForeColor, _menuOptions.BackColor, null, null);

					// The hover test converts the cursor's screen position into strip coordinates
					// before checking the item bounds.
					Brush brush = _toolMenuItem.Bounds.Contains(_toolMenu.PointToClient(Control.MousePosition)) ? colorPalette.FadedBackgroundHighlightBrush : colorPalette.FadedBackgroundBrush;

					e.Graphics.FillRectangle(brush, e.ClipRectangle);
					// Centring uses integer division. A 25-pixel clip and a 16-pixel image give 12
					// - 8 = 4.
					var x = (e.ClipRectangle.Width / 2) - (_toolMenuItem.Image.Width / 2);
					var y = (e.ClipRectangle.Height / 2) - (_toolMenuItem.Image.Height / 2);
					e.Graphics.DrawImage(_toolMenuItem.Image, new Point(x, y));
				});
		}

		protected override string GetOptionText()
		{
			return "Add or Remove buttons";
		}

		protected override int GetOptionImageIndex()
		{
			return _optionImageIndex;
		}

		protected override void OptionSelected(object sender, EventArgs e)
		{
			ShowVisiblePopupAtButtonLocation();
		}
	}
}
