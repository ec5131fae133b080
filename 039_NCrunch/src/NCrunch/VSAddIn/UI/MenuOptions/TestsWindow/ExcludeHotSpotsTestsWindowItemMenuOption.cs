/*
 * Gives the tests window a checkable toolbar button whose tooltip follows its checked state; each
 * click flips the check and publishes a hot-spots toggle event.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.UI.Resources;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ExcludeHotSpotsTestsWindowItemMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            // The item is cast to a ToolStripButton, and its tooltip is recomputed on every check
            // change, including the flip in OptionSelected.
            base.ToolWindowMenuCreated();
            ((ToolStripButton)_toolMenuItem).CheckedChanged += (d, e) => _toolMenuItem.ToolTipText = GetOptionText();
        }

        protected override string GetOptionText()
        {
            // A checked or unchecked prefix is joined to a shared suffix.
            return (IsChecked ? TestExplorerResources.ExcludeHotSpotsTestsOption_MenuItem_Checked : TestExplorerResources.ExcludeHotSpotsTestsOption_MenuItem_Unchecked) +
                   TestExplorerResources.ExcludeHotSpotsTestsOption_MenuItem_Suffix;
        }

        protected override int GetOptionImageIndex()
        {
            return (int) ImageIndexes.ExcludedHotSpotsTests;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            var button = (ToolStripButton)_toolMenuItem;
            // Setting Checked raises CheckedChanged, so the tooltip updates before the event is
            // published.
            button.Checked = !button.Checked;
            EventRouter.Publish(new HotSpotsTestsWindowToggleInclusionEvent());
        }
    }
}
