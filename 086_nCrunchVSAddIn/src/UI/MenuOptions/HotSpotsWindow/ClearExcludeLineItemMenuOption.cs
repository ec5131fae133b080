/*
 * Toolbar option that clears hot spot line exclusions. It writes an empty exclusion list to the
 * snapshot target chosen by the share setting, writes null to the other target, and then publishes
 * HotSpotsToggleLineInclusionEvent.
 */
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ClearExcludeLineItemMenuOption : ToolWindowMenuOptionBase
    {
        protected override string GetOptionText()
        {
            return "Clear Exclude Lines";
        }

        protected override int GetOptionImageIndex()
        {
            return 7;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            NonComponentSetting<HotSpotsLineExclusions> displaySetting = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;

            bool isSharedSetting = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();

            // When sharing is on, the shared target (true) gets the empty list; when it is off,
            // the non-shared target gets it.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(displaySetting, new SnapshotSettingsTarget(isSharedSetting)),
                new HotSpotsLineExclusions(new string[0]));
            // The opposite target gets null instead of an empty list, so both locations lose their
            // exclusions.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
                new TargetedSetting(displaySetting, new SnapshotSettingsTarget(!isSharedSetting)), null);
        
            // Published only after both settings are written, so subscribers see the cleared
            // values.
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());
        }
    }
}
