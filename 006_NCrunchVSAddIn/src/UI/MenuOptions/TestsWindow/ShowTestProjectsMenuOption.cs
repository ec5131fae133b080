/*
 * Keeps a check mark in step with the HotSpotsTreeShowTestProjects client setting and lets the
 * user flip it. It subscribes, on the UI thread, to changes of that one setting id and copies the
 * value into IsChecked, then reads the current value once. A click inverts IsChecked and stores
 * the result as a user setting.
 */
using System;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Derives from ToolWindowMenuOptionBase rather than TestsWindowMenuOption, so it has no
    /// Window.
    /// </summary>
    public class ShowTestProjectsMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get(), 
                                                              EventSubscriptionThread.UI, 
                                                              ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);

            // Read once here so the check mark is right before any change event arrives.
            IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
        }

        protected override string GetOptionText()
        {
            return "Show test projects";
        }

        protected override int GetOptionImageIndex()
        {
            return 6;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // IsChecked is flipped first, so the stored value is the new state.
            IsChecked = !IsChecked;
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects, IsChecked);
        }
    }
}
