/*
 * A toggle button that excludes or includes the selected line of code in hot spots aggregation.
 * Its tooltip follows the checked state. A click flips that state itself, asks the tests window to
 * adjust its line exclusions, then publishes HotSpotsToggleLineInclusionEvent.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Workflow
    /// Description:Exclude line of code or recalculate hot spots after change.
    /// Targets:Tests Window
    /// </summary>
    public class HotSpotsTestsWindowExcludeLineItemMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            ((ToolStripButton)_toolMenuItem).CheckedChanged += ( sender, args ) =>
            {
                // Recomputed on every check change, so the tooltip always names the action that
                // matches IsChecked.
                _toolMenuItem.ToolTipText = GetOptionText();
            };
        }

        protected override string GetOptionText()
        {
            // For example, when checked the text reads "Include line of code in hot spots
            // aggregation."
            return ( IsChecked? "Include line of code in" : "Exclude line of code from" ) + " hot spots aggregation.";
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton)_toolMenuItem).Checked = !((ToolStripButton)_toolMenuItem).Checked; //Trick for GetSelectedLines to see already fulfilled checked state.
            // If the hosting window is not a TestsWindow, exclusions are not adjusted but the
            // event is still published.
            var hotSpotsWindow = ToolWindow as UI.TestTree.TestsWindow;
            if (hotSpotsWindow != null)
                hotSpotsWindow.AdjustLineExclusions();
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }
    }
}
