/*
 * A stateless hot spots toolbar command that publishes a row-expansion event with the value true
 * when selected, with image index 4 on the strip.
 */
using System;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExpandAllMenuOption : ToolWindowMenuOptionBase
    {
        protected override string GetOptionText()
        {
            return "Expand All";
        }

        protected override int GetOptionImageIndex() => 4;

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EventRouter.Publish(new HotSpotsSetRowExpansionEvent(true));
        }
    }
}
