/*
 * A Tests Window option that, when run on the engine, clears every hidden-warning setting. Each
 * component's hidden-warning list and the global list are set to empty string arrays. A
 * WarningsUpdatedEvent is then published so that listeners pick up the change.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowAllWarningsMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Show all hidden warnings";
        }

        protected override int GetOptionImageIndex()
        {
            return 12;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            EngineActionRequester.QueueCodeWithinEngine(() =>
            {
                var settingsBlock = ServiceLocator.Get<IClientSettingsBlock>();
                var settings = ServiceLocator.Get<ClientSettings>();

                // One setting write is made per component returned by the store, each targeted by
                // that component's unique name.
                ServiceLocator.Get<IModelDataStore>().GetAllComponents().Do(c =>
                    settingsBlock.SetSettingValue(new TargetedSetting(settings.HiddenComponentWarnings, new ComponentSettingsTarget(c.UniqueName, true)), new string[0]));

                settingsBlock.SetSettingValue(new TargetedSetting(settings.HiddenGlobalWarnings, new GlobalSettingsTarget()), new string[0]);
                // The event is published only after all the writes, so listeners see every list
                // already cleared.
                EventRouter.Publish(new WarningsUpdatedEvent());
            });
        }
    }
}
