/*
 * Unhides every hidden warning. The queued engine code writes an empty list to the
 * hidden-component-warnings setting of each component in the model data store and to the global
 * hidden-warnings setting. It then publishes a WarningsUpdatedEvent.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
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

                ServiceLocator.Get<IModelDataStore>().GetAllComponents().Do(c =>
                {
                    // Writing an empty string array clears that component's list of hidden
                    // warnings.
                    settingsBlock.SetSettingValue(new TargetedSetting(settings.HiddenComponentWarnings, new ComponentSettingsTarget(c.UniqueName, true)), new string[0]);
                });

                settingsBlock.SetSettingValue(new TargetedSetting(settings.HiddenGlobalWarnings, new GlobalSettingsTarget()), new string[0]);

                // Published only after all settings are written, so listeners see the cleared
                // lists.
                EventRouter.Publish(new WarningsUpdatedEvent());
            });
        }
    }
}
