/*
 * SettingsBlock that answers lookups only from values copied out of TransferrableSettings. It
 * keeps the same two maps: component values keyed by setting Id and component, and all others
 * keyed by setting Id.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public class TransferredSettingsBlock : SettingsBlock
    {
        private Dictionary<TransferrableComponentSetting, object> _componentSettingValues = new Dictionary<TransferrableComponentSetting, object>();
        private Dictionary<string, object> _nonComponentSettingValuesBySettingId = new Dictionary<string, object>();

        /// <summary>
        /// A fresh key is built from the setting's Id and the component, and it finds a stored
        /// entry through the key type's value equality.
        /// </summary>
        public override object GetSettingValue(ISetting setting, ComponentUniqueName applicableComponent)
        {
            return _componentSettingValues.TryGet(new TransferrableComponentSetting(setting.Id, applicableComponent));
        }

        public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
        {
            return _nonComponentSettingValuesBySettingId.TryGet(setting.Id);
        }

        /// <summary>
        /// Entries are copied one by one, so a later load overwrites matching keys and keeps the
        /// rest. Later edits to the source dictionaries do not reach this block.
        /// </summary>
        public void LoadSettings(TransferrableSettings settings)
        {
            foreach (var componentSetting in settings.ComponentSettingValues)
                _componentSettingValues[componentSetting.Key] = componentSetting.Value;

            foreach (var generalSetting in settings.NonComponentSettingValuesBySettingId)
                _nonComponentSettingValuesBySettingId[generalSetting.Key] = generalSetting.Value;
        }
    }
}
