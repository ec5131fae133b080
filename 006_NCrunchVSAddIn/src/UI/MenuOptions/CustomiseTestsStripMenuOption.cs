/*
 * Provides a toolbar item that opens the popup for showing or hiding the window's other buttons,
 * and paints its own faded background with its image centred. ToolWindowMenuCreated builds a
 * ToolStripMenuItem in place of the base button. It wires Paint to the custom drawing and MouseUp
 * to the shared base handler. A left click reaches OptionSelected and a right click reaches the
 * base handler, and both open the same popup anchored below and to the right of the item.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
  public class CustomiseTestsStripMenuOption : ToolWindowMenuOptionBase
  {
    private readonly int _optionImageIndex;

    public CustomiseTestsStripMenuOption(int optionImageIndex)
    {
      // Because visibility cannot change, the popup filters this item out and ApplySettings never
      // resets it, so it cannot hide itself.
      AllowVisibilityChange = false;
      _optionImageIndex = optionImageIndex;
    }

    public override void ToolWindowMenuCreated()
    {
      _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()))
                        {
                          ToolTipText = GetOptionText(),
                          ImageTransparentColor = Color.White,
                        };
      _toolMenuItem.Paint += toolMenuItemOnPaint;
      _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
    }

    private void toolMenuItemOnPaint(object sender, PaintEventArgs e)
    {
      ErrorHandler.DoWithErrorHandling(() =>
        {

          var palette = new Palette(_menuOptions.ForeColor, _menuOptions.BackColor);

          // Item Bounds are relative to the owning strip, so the cursor is converted to strip
          // client coordinates before the hover test picks the highlight brush.
          var backgroundBrush = _toolMenuItem.Bounds.Contains(_toolMenu.PointToClient(Control.MousePosition))
            ? palette.FadedBackgroundHighlightBrush
            : palette.FadedBackgroundBrush;
          e.Graphics.FillRectangle(backgroundBrush, e.ClipRectangle);

          // Integer centring within the clip area: with a 21-pixel-wide area and a 16-pixel image,
          // x = 10 - 8 = 2.
          var x = e.ClipRectangle.Width / 2 - _toolMenuItem.Image.Width / 2;
          var y = e.ClipRectangle.Height / 2 - _toolMenuItem.Image.Height / 2;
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
