/*
 * Adds a toggle button that excludes the current line of code from hot spots aggregation or
 * includes it again. Pressing it flips the button's Checked state, asks a TestsWindow host to
 * adjust its line exclusions and publishes HotSpotsToggleLineInclusionEvent. A CheckedChanged
 * handler keeps the tooltip describing the action the next press will take.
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
            // The base call must come first because it creates _toolMenuItem, which the next line
            // casts to ToolStripButton.
            base.ToolWindowMenuCreated();

            ((ToolStripButton)_toolMenuItem).CheckedChanged += delegate
            {
                // The tooltip is recomputed on every check change because GetOptionText depends on
                // IsChecked.
                _toolMenuItem.ToolTipText = GetOptionText();
            };
        }
        
        protected override string GetOptionText()
        {
            // Example: with IsChecked true the text is "Include line of code in hot spots
            // aggregation."; with false it reads "Exclude line of code from hot spots
            // aggregation."
            return "" + (IsChecked ? "Include line of code in" : "Exclude line of code from") + " hot spots aggregation.";
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            var toolButton = (ToolStripButton)_toolMenuItem;
            // Flipping Checked here raises the CheckedChanged handler, so the tooltip is updated
            // before the exclusions are adjusted.
            toolButton.Checked = !toolButton.Checked;

            // In any other host window the adjustment step is skipped, but the event below is
            // still published.
            var testWindow = ToolWindow as nCrunch.VSAddIn.UI.TestTree.TestsWindow;
            if (testWindow != null)
            {
                testWindow.AdjustLineExclusions();
            }
            
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }
    }
}
