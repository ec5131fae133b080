/*
 * Clears every hot spot line exclusion when chosen from the hot spots tool window. OptionSelected
 * reads whether excluded components are shared with collaborators and picks the matching snapshot
 * settings target by that flag. It writes an empty exclusion list to that target and null to the
 * other one, then publishes an event so the window can react.
 */
using System;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ClearExcludeLineItemMenuOption : ToolWindowMenuOptionBase
    {
        protected override string GetOptionText()
        {
            return "Clear excluded lines.";
        }
        
        protected override int GetOptionImageIndex()
        {
            return 7;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            // Both writes below use this one setting object and differ only in their snapshot
            // target.
            var hotSpotLineExclusionsSettings = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;
            var shareComponentsWithCollaborators = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
            var settingsBlock = ServiceLocator.Get<IClientSettingsBlock>();
            // The target picked by the current share flag gets an explicit empty list. For
            // example, when the flag is true, the target built with true is emptied here.
            settingsBlock.SetSettingValue(new TargetedSetting(hotSpotLineExclusionsSettings, new SnapshotSettingsTarget(shareComponentsWithCollaborators)), new HotSpotsLineExclusions(new string[0]));
            // The opposite target gets null instead of an empty list, so the value is cleared in
            // both places.
            settingsBlock.SetSettingValue(new TargetedSetting(hotSpotLineExclusionsSettings, new SnapshotSettingsTarget(!shareComponentsWithCollaborators)), null);
            // Published after both writes, so handlers run against the cleared settings.
            EventRouter.Publish(new HotSpotsToggleLineInclusionEvent());            
        }
    }
}
