/*
 * Provides the Refresh button on the hot spots tool window menu, which publishes an update request
 * when pressed. Its enabled state follows routed events: an out-of-date event enables it, while a
 * refresh or update-request event, or a call to Disable, turns it off again.
 */
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
	public class RefreshMenuOption : ToolWindowMenuOptionBase
	{
		public RefreshMenuOption()
		{
			AllowVisibilityChange = false;
		}

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();

			// The handlers write to _toolMenuItem, so they are registered only after the base call
			// above has run.
			EventRouter.SubscribeTo<HotSpotsDataIsOutOfDateEvent>(_ => _toolMenuItem.Enabled = true, EventSubscriptionThread.UIPerpetual);
			EventRouter.SubscribeTo<HotSpotsRefreshEvent>(_ => _toolMenuItem.Enabled = false, EventSubscriptionThread.UIPerpetual);
			EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(_ => _toolMenuItem.Enabled = false, EventSubscriptionThread.UIPerpetual);
		}

		protected override string GetOptionText()
		{
			return "Refresh";
		}

		protected override int GetOptionImageIndex()
		{
			return 0;
		}

		protected override void OptionSelected(object sender, System.EventArgs e)
		{
			// This class's own subscription also receives the request, so the button turns itself
			// off until the next out-of-date event.
			EventRouter.Publish(new HotSpotsRequestUpdateEvent());
		}

		public void Disable()
		{
			_toolMenuItem.Enabled = false;
		}
	}
}
