/*
 * A hot spots toolbar toggle that flips its own checked state and then publishes an
 * inclusion-toggle event through the event router. Its tooltip text follows the checked state, so
 * it always describes what the next click will do.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExcludeItemMenuOption : ToolWindowMenuOptionBase
    {
        /// <summary>
        /// Runs after the base setup so that _toolMenuItem exists to be cast. The handler rewrites
        /// the tooltip on every check change; for example, once checked it reads "Include component
        /// in hot spots aggregation."
        /// </summary>
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            ((ToolStripButton)_toolMenuItem).CheckedChanged += (sender, args) => _toolMenuItem.ToolTipText = GetOptionText();
        }

        protected override string GetOptionText()
        {
            return (IsChecked ? "Include component in" : "Exclude component from") + " hot spots aggregation.";
        }

        protected override int GetOptionImageIndex() => 3;

        /// <summary>
        /// The published event carries no state, so subscribers learn only that a toggle happened,
        /// after the button has already been flipped.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            ((ToolStripButton)_toolMenuItem).Checked = !((ToolStripButton)_toolMenuItem).Checked;
            EventRouter.Publish(new HotSpotsToggleInclusionEvent());
        }
    }
}
