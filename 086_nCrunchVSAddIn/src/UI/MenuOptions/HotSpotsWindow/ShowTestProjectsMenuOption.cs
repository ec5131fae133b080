/*
 * Toggle button on the hot spots tool window menu that is bound to the client setting for showing
 * test projects. Selecting it flips the checked state and writes that state to the setting. The
 * initial read on menu creation and that setting's change event keep the button in step with the
 * stored value.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
	public class ShowTestProjectsMenuOption : ToolWindowMenuOptionBase
	{
		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			// Listens only for changes carrying this one setting's Id.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(_ => this.IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get(), EventSubscriptionThread.UIPerpetual, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);

			this.IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
		}

		protected override string GetOptionText()
		{
			return "Show Test Projects";
		}

		protected override int GetOptionImageIndex()
		{
			return 6;
		}

		protected override void OptionSelected(object sender, System.EventArgs e)
		{
			IsChecked = !IsChecked;
			SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects, IsChecked);
		}
	}
}
