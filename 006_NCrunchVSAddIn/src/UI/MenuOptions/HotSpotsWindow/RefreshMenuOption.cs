/*
 * A Refresh button whose enabled state is driven by hot spots events. It is switched on when data
 * is reported out of date and off when a refresh or an update request occurs. Clicking it
 * publishes an update request, which its own subscription then answers by disabling the button.
 */
using System;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class RefreshMenuOption : ToolWindowMenuOptionBase
    {
        public RefreshMenuOption()
        {
            // Users cannot hide Refresh, and visibility maps filtered on AllowVisibilityChange
            // leave it out.
            AllowVisibilityChange = false;
        }

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            EventRouter.SubscribeTo<HotSpotsDataIsOutOfDateEvent>(e => _toolMenuItem.Enabled = true);
            EventRouter.SubscribeTo<HotSpotsRefreshEvent>(e => _toolMenuItem.Enabled = false);
            EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(e => _toolMenuItem.Enabled = false);
        }

        protected override string GetOptionText()
        {
            return "Refresh";
        }

        protected override int GetOptionImageIndex() => 0;

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EventRouter.Publish(new HotSpotsRequestUpdateEvent());
        }

        /// <summary>
        /// Switches the button off directly, without going through the event router.
        /// </summary>
        public void Disable()
        {
            _toolMenuItem.Enabled = false;
        }
    }
}
