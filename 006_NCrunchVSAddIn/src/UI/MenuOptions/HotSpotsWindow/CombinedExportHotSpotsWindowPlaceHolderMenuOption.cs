/*
 * Builds the "Export" split button in the hot spots toolbar instead of a plain button. Options
 * derived from CombinedMenuOption later find this button by its tooltip text and add themselves to
 * its dropdown.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class CombinedExportHotSpotsWindowPlaceHolderMenuOption : ToolWindowMenuOptionBase
    {
        /// <summary>
        /// Replaces the base item with a split button so that a dropdown can hold the combined
        /// export entries.
        /// </summary>
        public override void ToolWindowMenuCreated()
        {
            _toolMenuItem = new ToolStripSplitButton(
                _menuOptions.GetToolMenuImage(GetOptionImageIndex()))
                {
                    // CombinedMenuOption finds this button by comparing tooltip text, so this text
                    // has to equal what those options return from GetCombinedOptionText.
                    ToolTipText = GetOptionText(),
                    Width = _menuOptions.ToolWindowOptionSize
                };
            // Clicks arrive through MouseUp, so OptionSelected has nothing of its own to do.
            _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
        }

        protected override string GetOptionText()
        {
            return "Export";
        }
        
        protected override int GetOptionImageIndex()
        {
            return 8;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
        }
    }
}
