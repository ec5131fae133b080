/*
 * A toolbar toggle for showing test projects in the hot spots tree, mirrored to the
 * HotSpotsTreeShowTestProjects client setting. A click saves the new state, and changes to the
 * setting come back through a subscription filtered by its Id. Unlike the excluded-items toggle,
 * its tooltip text stays fixed.
 */
using System;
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
            // The handler runs on the UI thread and re-reads the stored value whenever this
            // setting changes.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get(), EventSubscriptionThread.UI, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);
            IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
        }

        protected override string GetOptionText()
        {
            return "Show test projects";
        }

        protected override int GetOptionImageIndex() => 6;

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Toggles the local state before saving it, so the setting receives the new value.
            IsChecked = !IsChecked;
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects, IsChecked);
        }
    }
}
