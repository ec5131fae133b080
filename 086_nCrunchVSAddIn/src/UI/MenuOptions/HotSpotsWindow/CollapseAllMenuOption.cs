/*
 * Toolbar option labelled "Collapse All" with image 2 that publishes HotSpotsSetRowExpansionEvent
 * with false so subscribers collapse their rows.
 */
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class CollapseAllMenuOption : ToolWindowMenuOptionBase
    {
        protected override string GetOptionText()
        {
            return "Collapse All";
        }

        protected override int GetOptionImageIndex()
        {
            return 2;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            EventRouter.Publish(new HotSpotsSetRowExpansionEvent(false));
        }
    }
}
