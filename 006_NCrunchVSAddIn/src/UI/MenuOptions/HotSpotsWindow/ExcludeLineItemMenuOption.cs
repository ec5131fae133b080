/*
 * A hot spots toolbar toggle for excluding the selected line from aggregation. On a click it flips
 * its checked state, lets the hot spots window adjust its line exclusions directly, and then
 * publishes a line-inclusion toggle event. Its tooltip tracks the checked state.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.HotSpots;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExcludeLineItemMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            ((ToolStripButton)_toolMenuItem).CheckedChanged += (sender, args) => _toolMenuItem.ToolTipText = GetOptionText();
        }

        /// <summary>
        /// Unchecked gives "Exclude line from hot spots aggregation."; checked gives "Include line
        /// in hot spots aggregation."
        /// </summary>
        protected override string GetOptionText()
        {
            return (IsChecked ? "Include line in" : "Exclude line from") + " hot spots aggregation.";
        }

        protected override int GetOptionImageIndex() => 3;

        /// <summary>
        /// The order is flip, then the window adjustment, then the event. The window call is
        /// skipped when ToolWindow is not a HotSpotsWindow, but the event is still published.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton)_toolMenuItem).Checked = !((ToolStripButton)_toolMenuItem).Checked;
            if (ToolWindow is nCrunch.VSAddIn.UI.HotSpots.HotSpotsWindow window) window.AdjustLineExclusions();
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }
    }
}
