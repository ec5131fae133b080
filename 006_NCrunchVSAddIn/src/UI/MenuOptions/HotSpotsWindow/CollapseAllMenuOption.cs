/*
 * Hot spots window toolbar option that asks every hot spot row to collapse by publishing a row
 * expansion event with false.
 */
using System;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common;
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
            // The false argument pairs with the "Collapse All" label this option shows.
            EventRouter.Publish(new HotSpotsSetRowExpansionEvent(false));
        }
    }
}
