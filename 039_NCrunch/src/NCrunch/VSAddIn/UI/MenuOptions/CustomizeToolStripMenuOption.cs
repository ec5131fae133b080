/*
 * Toolbar button that opens a popup at its own location; AllowVisibilityChange is turned off in
 * the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions 
{
    public class CustomizeToolStripMenuOption : ToolWindowMenuOption
    {
        public CustomizeToolStripMenuOption()
        {
            AllowVisibilityChange = false;
        }

        public override void ToolWindowMenuCreated()
        {
            _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex())) { ToolTipText = GetOptionText(), ImageTransparentColor = Color.White };

            // The image is fetched again on every paint, inside ErrorHandler.DoWithErrorHandling,
            // so a failing lookup is handled there rather than escaping the paint handler.
            _toolMenuItem.Paint += (d,e) => ErrorHandler.DoWithErrorHandling(() => _toolMenuItem.Image = _menuOptions.GetToolMenuImage(GetOptionImageIndex()));
            // Selection goes through the base mouse-up handler; no Click handler is attached.
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
        }

        protected override string GetOptionText()
        {
            return "Customize Tool Window";
        }

        protected override int GetOptionImageIndex()
        {
            return 20;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ShowVisibilePopupAtButtonLocation();
        }
    }
}
