/*
 * Extension helpers for settings. The two TryParse methods wrap a setting's parser: a
 * SettingParseException is recorded as a global error and turned into null, which SettingsEngine
 * treats as no declared value, so the default applies. The Get overloads fetch SettingsEngine from
 * the service locator and cast its resolved value to the setting's value type.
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
                // Only SettingParseException is caught; any other exception from the parser
                // propagates to the caller.
                GlobalErrorManager.TryAddError($"Unable to parse the configuration setting '{setting.Name}'", $"The setting '{setting.Id}' as declared in '{settingsSource}' could not be read by NCrunch.  The default value will be used instead");

                return null;
            }
        }

        /// <summary>
        /// Same contract as TryParseSettingValue, but it goes through the setting's scalar parser
        /// instead.
        /// </summary>
        public static object TryParseScalarSettingValue(this ISetting setting, string value, string settingsSource)
        {
            try
            {
                return setting.ParseScalarSettingValueString(value);
            }
            catch (SettingParseException)
            {
                GlobalErrorManager.TryAddError($"Unable to parse the configuration setting '{setting.Name}'", $"The setting '{setting.Id}' as declared in '{settingsSource}' could not be read by NCrunch.  The default value will be used instead");

                return null;
            }
        }

        public static TValueType Get<TValueType>(this ComponentSetting<TValueType> setting, ComponentUniqueName applicableComponent)
        {
            // The engine returns the first non-null value from its blocks for this component, or
            // the setting's default.
            return (TValueType) ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting, applicableComponent);
        }

        public static TValueType Get<TValueType>(this ComponentSetting<TValueType> setting)
        {
            // Without a component, the engine takes the overload that considers engine modes by
            // default.
            return (TValueType) ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
        }

        public static TValueType Get<TValueType>(this NonComponentSetting<TValueType> setting)
        {
            return (TValueType) ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
        }
    }
}
