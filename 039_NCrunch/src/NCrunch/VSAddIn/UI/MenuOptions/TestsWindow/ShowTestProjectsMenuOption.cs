/*
 * A checkbox option bound to the HotSpotsTreeShowTestProjects client setting, kept in step with it
 * in both directions. It derives from ToolWindowMenuOptionBase rather than TestsWindowMenuOption,
 * so it has no Window reference.
 */
using System;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowTestProjectsMenuOption : ToolWindowMenuOptionBase
    {
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();

            // Reads the setting again on each change event filtered by that setting's id, using
            // the IfInUI thread option, so changes made elsewhere update the check mark.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(
                e => IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get(),
                EventSubscriptionThread.IfInUI,
                ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);

            // Sets the initial check mark from the stored value.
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
            // Flips the state first and then writes it to the user setting; that write may fire
            // the subscription above with the same value.
            IsChecked = !IsChecked;
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects, IsChecked);
        }
    }
}
