/*
 * Keeps grid node settings in memory, keyed by setting, and stores them as strings under a fixed
 * local-machine registry path. Load reads every value name at that path, resolves it to a known
 * setting through SettingsEngine or wraps it in UnknownSetting, and stores the parsed value. Save
 * writes every stored entry back using the setting's Id as the value name and its string
 * conversion as the data.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public class GridNodeSettingsBlock : SettingsBlock
    {
        private const string _registryPath = "SOFTWARE\\Sollavia Software\\NCrunch Grid Node";

        private readonly IDictionary<ISetting, object> _settingValuesBySetting = new Dictionary<ISetting, object>();

        public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            // Values here are not per component, so the component overload throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
        {
            // considerEngineModes is not used; a lookup returns whatever is stored for the
            // setting.
            return _settingValuesBySetting.TryGet(setting);
        }

        public void SetSettingValue(ISetting setting, object value)
        {
            _settingValuesBySetting[setting] = value;
        }

        public void Save()
        {
            var registryWrapper = ServiceLocator.Get<IRegistryWrapper>();
            foreach (var pair in _settingValuesBySetting)
                registryWrapper.WriteStringToLocalMachine(_registryPath, pair.Key.Id, pair.Key.ConvertSettingValueToString(pair.Value));
        }

        public void Load()
        {
            var registryWrapper = ServiceLocator.Get<IRegistryWrapper>();

            foreach (var registryValue in registryWrapper.GetValueNamesFromLocalMachine(_registryPath))
            {
                var settingValueString = registryWrapper.ReadStringFromLocalMachine(_registryPath, registryValue);

                // Registry values that read back as null are skipped and leave no entry.
                if (settingValueString != null)
                {
                    // Unrecognised names are still kept through UnknownSetting, so a later Save
                    // writes them back.
                    var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(registryValue) ?? new UnknownSetting(registryValue);

                    // TryParseSettingValue returns null when parsing fails, so an unparsable value
                    // is stored as null. The source string joins the registry path and the value
                    // name, which identifies it in the error message.
                    _settingValuesBySetting[setting] = setting.TryParseSettingValue(settingValueString, $"{_registryPath}\\{registryValue}");
                }
            }
        }
    }
}
