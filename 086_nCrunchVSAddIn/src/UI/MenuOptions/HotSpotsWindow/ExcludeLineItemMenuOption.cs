/*
 * Toggle button for excluding the current hot spot line. Selecting it flips its checked state, has
 * a HotSpotsWindow adjust its line exclusions, and then publishes
 * HotSpotsToggleLineInclusionEvent.
 */
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExcludeLineItemMenuOption : ToolWindowMenuOptionBase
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
            // When checked this gives "Stop excluding current line", otherwise "Exclude current
            // line".
            return (IsChecked ? "Stop excluding" : "Exclude") + " current line";
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton)_toolMenuItem).Checked = !((ToolStripButton)_toolMenuItem).Checked;

            (ToolWindow as nCrunch.VSAddIn.UI.HotSpots.HotSpotsWindow)?.AdjustLineExclusions();

            // Published after the window has adjusted its exclusions, so subscribers see the
            // updated state.
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }

        private void OnOptionSelectedChanged(object sender, EventArgs e)
        {
            _toolMenuItem.ToolTipText = GetOptionText();
        }

    }
}
