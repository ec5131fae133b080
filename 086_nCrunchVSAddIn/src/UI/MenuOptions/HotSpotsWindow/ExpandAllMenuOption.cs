/*
 * Toolbar option labelled "Expand All" with image 4 that publishes HotSpotsSetRowExpansionEvent
 * with true so subscribers expand their rows.
 */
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

        protected override int GetOptionImageIndex()
        {
            return 4;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            EventRouter.Publish(new HotSpotsSetRowExpansionEvent(true));
        }
    }
}
