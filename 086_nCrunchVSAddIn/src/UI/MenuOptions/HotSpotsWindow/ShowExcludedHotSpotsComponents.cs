/*
 * Toggle button on the hot spots tool window menu that shows or hides excluded components by
 * flipping a client setting. Its checked state mirrors that setting: it is read when the menu is
 * created and read again whenever that setting's change event fires. The tooltip text follows the
 * checked state.
 */
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
	public class ShowExcludedHotSpotsComponents : ToolWindowMenuOptionBase
	{
		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			// The subscription is filtered by the setting's Id, so changes to other settings leave
			// this button alone.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(_ => this.IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get(), EventSubscriptionThread.UIPerpetual, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Id);
			((ToolStripButton)_toolMenuItem).CheckedChanged += (d, e) => _toolMenuItem.ToolTipText = GetOptionText();

			this.IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get();
		}

		protected override string GetOptionText()
		{
			return (IsChecked ? "Hide" : "Show") + " Excluded Components";
		}

		protected override int GetOptionImageIndex()
		{
			return 5;
		}

		protected override void OptionSelected(object sender, System.EventArgs e)
		{
			// The checked state is flipped before saving, so the stored value matches what the
			// button now shows.
			IsChecked = !IsChecked;
			SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents, IsChecked);
		}
	}
}
