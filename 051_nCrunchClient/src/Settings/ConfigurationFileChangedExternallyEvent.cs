/*
 * Routed event for one settings target; its summary is the target's ToString, so a null target
 * makes summary building throw.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
    public class ConfigurationFileChangedExternallyEvent: RoutedEvent
    {
        public ConfigurationFileChangedExternallyEvent(SettingsTarget settingsTarget)
        {
            FileSettingsTarget = settingsTarget;
        }

        public SettingsTarget FileSettingsTarget { get; private set; }

        protected override string GetEventSummary() => FileSettingsTarget.ToString();
    }
}
