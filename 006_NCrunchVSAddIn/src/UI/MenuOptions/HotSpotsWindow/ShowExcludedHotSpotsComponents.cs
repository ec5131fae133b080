/*
 * A toolbar toggle that shows or hides excluded components in the hot spots tree, kept in step
 * with the HotSpotsTreeShowExcludedComponents client setting. A click saves the new state to the
 * setting. Changes to that setting made elsewhere come back through a subscription filtered by the
 * setting's Id, and the tooltip flips between "Hide" and "Show".
 */
using System;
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
            // The handler runs on the UI thread and re-reads the setting instead of trusting the
            // event payload.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get(), EventSubscriptionThread.UI, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Id);
            ((ToolStripButton)_toolMenuItem).CheckedChanged += (sender, args) => _toolMenuItem.ToolTipText = GetOptionText();
            // Takes the setting's current value at creation; later changes arrive only through the
            // subscription above.
            IsChecked = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get();
        }

        protected override string GetOptionText()
        {
            return (IsChecked ? "Hide" : "Show") + " excluded items";
        }

        protected override int GetOptionImageIndex() => 5;

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Flips the local state first, then saves it. If saving raises the setting-changed
            // event, the handler writes back the same value.
            IsChecked = !IsChecked;
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents, IsChecked);
        }
    }
}
