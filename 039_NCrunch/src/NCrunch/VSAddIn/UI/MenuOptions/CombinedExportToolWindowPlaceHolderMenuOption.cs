/*
 * Creates the toolbar's Export split button, which does nothing when selected; its tooltip
 * "Export" matches the combined text of the export options, which find it by that tooltip and add
 * themselves to its dropdown.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class CombinedExportToolWindowPlaceHolderMenuOption : ToolWindowMenuOption
    {
        public override void ToolWindowMenuCreated()
        {
            _toolMenuItem = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex())) { ToolTipText = GetOptionText(), Width = _menuOptions.ToolWindowOptionSize };
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
        }

        protected override string GetOptionText()
        {
            return "Export";
        }

        protected override int GetOptionImageIndex()
        {
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
        }
    }
}
