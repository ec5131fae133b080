/*
 * Toolbar split button that the combined export options look up by its tooltip and fill with their
 * own drop-down entries; clicking the button itself does nothing.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    /// <summary>
    /// Used to host the export combined menu option
    /// </summary>
    public class CombinedExportHotSpotsWindowPlaceHolderMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            _toolMenuItem = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()))
            {
                // Combined options find this button by comparing the tooltip with their own
                // GetCombinedOptionText, so the text must stay "Export HotSpots".
                ToolTipText = GetOptionText(),
                Width = _menuOptions.ToolWindowOptionSize
            };

            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
        }

        protected override string GetOptionText()
        {
            return "Export HotSpots";
        }

        protected override int GetOptionImageIndex()
        {
            return 8;
        }

        /// <summary>
        /// Left empty on purpose, because the actions come from the drop-down entries that other
        /// options add.
        /// </summary>
        protected override void OptionSelected(object sender, System.EventArgs e)
        {
        }
    }
}
