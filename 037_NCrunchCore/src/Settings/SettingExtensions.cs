/*
 * Adds parse helpers that turn a setting's stored string into a value, reporting a global error
 * and returning null when the setting rejects the text. It also adds typed getters that fetch a
 * setting's effective value from the settings engine through the service locator.
 */
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.GlobalErrorHandling;

namespace nCrunch.Core.Settings
{
    public static class SettingExtensions
    {
        public static object TryParseSettingValue(this ISetting setting, string value, string settingsSource)
        {
            try
            {
                return setting.ParseSettingValueString(value);
            }
            catch (SettingParseException)
            {
                GlobalErrorManager.TryAddError($"Unable to parse the configuration setting '{setting.Name}'",
                    $"The setting '{setting.Id}' as declared in '{settingsSource}' could not be read by NCrunch.  The default value will be used instead");
            }

            // Null stands for no value, so block lookups fall through to later blocks or the
            // setting's default, as the error text promises. Exceptions other than
            // SettingParseException propagate to the caller.
            return null;
        }

        public static object TryParseScalarSettingValue(this ISetting setting, string value, string settingsSource)
        {
            try
            {
                return setting.ParseScalarSettingValueString(value);
            }
            catch (SettingParseException)
            {
                GlobalErrorManager.TryAddError($"Unable to parse the configuration setting '{setting.Name}'",
                    $"The setting '{setting.Id}' as declared in '{settingsSource}' could not be read by NCrunch.  The default value will be used instead");
            }

            return null;
        }

        public static TValueType Get<TValueType>(this ComponentSetting<TValueType> setting,
            ComponentUniqueName applicableComponent)
        {
            // The engine returns either a block's value or the setting default; the cast assumes
            // that value is a TValueType.
            return (TValueType)ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, applicableComponent);
        }

        public static TValueType Get<TValueType>(this ComponentSetting<TValueType> setting)
        {
            return (TValueType)ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
        }

        public static TValueType Get<TValueType>(this NonComponentSetting<TValueType> setting)
        {
            return (TValueType)ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
        }
    }
}
