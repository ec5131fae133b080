/*
 * Keeps a checkable option in step with the HotSpotsTreeShowTestProjects client setting, which it
 * both writes and follows. Selecting the option flips the check and stores the new value with
 * SetUserSetting. A subscription on the core action thread, filtered to that setting's Id, reads
 * the setting again on every change, so changes made elsewhere also update the check. The starting
 * state is read from the setting when the menu is created.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.Core.Static;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class ShowTestProjectsMenuOption : ToolWindowMenuOptionBase
	{
		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			EventRouter.SubscribeTo<SettingValueChangedEvent>(onSettingValueChanged, EventSubscriptionThread.CoreActionThread, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);
			IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
		}
        
        protected override string GetOptionText()
		{
            return "Show T&est Projects";
		}

		protected override int GetOptionImageIndex()
		{
			return 6;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			IsChecked = !IsChecked;
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects, IsChecked);
		}

        private void onSettingValueChanged(SettingValueChangedEvent e)
        {
            IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
        }
    }
}
