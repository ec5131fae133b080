/*
 * Toolbar option whose image index is supplied by its caller. It replaces the base item creation
 * with a ToolStripMenuItem that paints the customisation popup and takes mouse-up handling from
 * the base class. Selecting it shows the popup at the button's location.
 */
using nCrunch.Common;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class CustomiseTestsStripMenuOption : ToolWindowMenuOptionBase
    {
        private readonly int imageIndex;

        public CustomiseTestsStripMenuOption(int optionImageIndex)
        {
            // Turns off visibility changes for this option.
            AllowVisibilityChange = false;

            imageIndex = optionImageIndex;
        }

        public override void ToolWindowMenuCreated()
        {
            // White pixels in the toolbar image are drawn as transparent.
            _toolMenuItem = new ToolStripMenuItem(_menuOptions.GetToolMenuImage(GetOptionImageIndex()))
                            {
                                ToolTipText = GetOptionText(),
                                ImageTransparentColor = System.Drawing.Color.White
                            };

            _toolMenuItem.Paint += PaintCustomisationPopup;
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
        }

        private void PaintCustomisationPopup(object sender, PaintEventArgs e)
        {
            // The popup is painted through ErrorHandler.DoWithErrorHandling instead of being
            // called directly in the paint handler.
            ErrorHandler.DoWithErrorHandling(() =>
                _customisationPopup.OnPaintPopup(e), null);
        }

        protected override string GetOptionText()
        {
            return "Customise";
        }

        protected override int GetOptionImageIndex()
        {
            return imageIndex;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            ShowVisiblePopupAtButtonLocation();
        }
    }
}
