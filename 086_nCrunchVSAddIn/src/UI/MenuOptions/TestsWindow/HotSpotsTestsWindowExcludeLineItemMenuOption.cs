/*
 * A toggle button in the hot spots view that switches whether hit lines are excluded. Each click
 * flips the button's checked state and, if the host is a TestsWindow, adjusts its line exclusions.
 * It then publishes a HotSpotsToggleLineInclusionEvent. The tooltip text follows the checked
 * state.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class HotSpotsTestsWindowExcludeLineItemMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            // Handler added after the base call, which creates _toolMenuItem as a ToolStripButton.
            // It keeps the tooltip text in step with each checked change.
            base.ToolWindowMenuCreated();
            ((ToolStripButton) _toolMenuItem).CheckedChanged += (x, y) => _toolMenuItem.ToolTipText = GetOptionText();
        }

        protected override string GetOptionText()
        {
            return (IsChecked ? "Exclude" : "Include") + "  hit lines in advanced hot spots view";
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton) _toolMenuItem).Checked = !((ToolStripButton) _toolMenuItem).Checked;

            var testsWindow = ToolWindow as UI.TestTree.TestsWindow;
            testsWindow?.AdjustLineExclusions();
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }
    }
}
