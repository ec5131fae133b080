/*
 * Collects setting values for transfer in a serializable form, keying component settings by
 * setting Id plus component and all others by setting Id alone.
 * TransferredSettingsBlock.LoadSettings reads both dictionaries back.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class TransferrableSettings
    {
        private Dictionary<TransferrableComponentSetting, object> _componentSettingValues = new Dictionary<TransferrableComponentSetting, object>();
        private Dictionary<string, object> _nonComponentSettingValuesBySettingId = new Dictionary<string, object>();

        /// <summary>
        /// Uses indexer assignment, so adding the same setting for the same component again
        /// replaces the earlier value instead of throwing.
        /// </summary>
        public void AddSettingValue(ISetting setting, ComponentUniqueName applicableComponent, object value)
        {
            _componentSettingValues[new TransferrableComponentSetting(setting.Id, applicableComponent)] = value;
        }

        public void AddSettingValue(ISetting setting, object value)
        {
            _nonComponentSettingValuesBySettingId[setting.Id] = value;
        }

        /// <summary>
        /// Returns the field itself, so callers see and can change the live dictionary.
        /// </summary>
        public Dictionary<TransferrableComponentSetting, object> ComponentSettingValues
        {
            get { return _componentSettingValues; }
        }

        public Dictionary<string, object> NonComponentSettingValuesBySettingId
        {
            get { return _nonComponentSettingValuesBySettingId; }
        }
    }
}
