/*
 * Holds grid node setting values in memory and persists them under one registry key in the local
 * machine hive. Load reads every value name under that key, resolves each name to a registered
 * setting or an UnknownSetting, and parses the stored string. Save writes the whole map back. As a
 * SettingsBlock, it answers only component-free lookups.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
using nCrunch.Core.Configuration;

namespace nCrunch.Core.Settings
{
    public class GridNodeSettingsBlock : SettingsBlock
    {
        private const string _registryPath = @"SOFTWARE\Sollavia Software\NCrunch Grid Node";

        private readonly IDictionary<ISetting, object> _settingValuesBySetting = new Dictionary<ISetting, object>();

        public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            // Component-specific lookups are not supported, so a component lookup that reaches
            // this block throws.
            throw new NotSupportedException();
        }

        public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
        {
            // The engine-mode flag has no effect here. A missing entry yields null, so the engine
            // moves on to later blocks or the default.
            return _settingValuesBySetting.TryGet(setting);
        }

        public void SetSettingValue(ISetting setting, object value)
        {
            _settingValuesBySetting[setting] = value;
        }

        public void Save()
        {
            var registry = ServiceLocator.Get<IRegistryWrapper>();
            // Each value is written through its setting's string conversion, which Load later
            // parses. A null value is written as null.
            foreach (var setting in _settingValuesBySetting)
                registry.WriteStringToLocalMachine(_registryPath,
                    setting.Key.Id, setting.Key.ConvertSettingValueToString(setting.Value));
        }

        public void Load()
        {
            var registry = ServiceLocator.Get<IRegistryWrapper>();
            foreach (var settingName in registry.GetValueNamesFromLocalMachine(_registryPath))
            {
                var storedValue = registry.ReadStringFromLocalMachine(_registryPath, settingName);
                if (storedValue != null)
                {
                    // Names the engine does not recognise are still kept in the map as
                    // UnknownSetting, so Save writes them again.
                    var setting = ServiceLocator.Get<SettingsEngine>().TryResolveSetting(settingName)
                                  ?? new UnknownSetting(settingName);

                    // A value that fails to parse is stored as null, which lookups treat the same
                    // as an undeclared value.
                    _settingValuesBySetting[setting] = setting.TryParseSettingValue(storedValue, $@"{_registryPath}\{settingName}");
                }
            }
        }
    }
}
