/*
 * Toggle button for excluding the current hot spot item. Selecting it flips its own checked state
 * and publishes HotSpotsToggleInclusionEvent, and its tooltip follows the checked state.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExcludeItemMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            // The base class creates _toolMenuItem; the cast below requires that item to be a
            // ToolStripButton.
            base.ToolWindowMenuCreated();

            //Keep the tooltip in sync whenever the checked state changes
            ((ToolStripButton)_toolMenuItem).CheckedChanged += OnOptionSelectedChanged;
        }

        protected override string GetOptionText()
        {
            // When checked this gives "Stop excluding current item", otherwise "Exclude current
            // item".
            return (IsChecked ? "Stop excluding" : "Exclude")  + " current item";
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton)_toolMenuItem).Checked = !((ToolStripButton)_toolMenuItem).Checked;

            // Published after the check flips, so the tooltip is already updated when subscribers
            // run.
            EventRouter.Publish(new HotSpotsToggleInclusionEvent());
        }

        private void OnOptionSelectedChanged(object sender, System.EventArgs e)
        {
            _toolMenuItem.ToolTipText = GetOptionText();
        }
    }
}
