/*
 * Key pairing a setting Id with a component name, marked serializable so it can travel inside
 * TransferrableSettings and be used again as a dictionary key by TransferredSettingsBlock.
 */
using System;
using nCrunch.Common;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class TransferrableComponentSetting
    {
        private readonly string _settingId;
        private readonly ComponentUniqueName _component;

        public TransferrableComponentSetting(string settingId, ComponentUniqueName component)
        {
            _settingId = settingId;
            _component = component;
        }

        public string SettingId
        {
            get { return _settingId; }
        }

        public ComponentUniqueName Component
        {
            get { return _component; }
        }

        public override bool Equals(object obj)
        {
            var that = obj as TransferrableComponentSetting;

            if (that == null)
                return false;

            // Both the Id strings and the components must match. The hash XORs the two parts'
            // hashes, so it stays in step with Equals as long as ComponentUniqueName's hash agrees
            // with its == operator.
            return that.SettingId == SettingId && that.Component == Component;
        }

        public override int GetHashCode()
        {
            return SettingId.GetHashCode() ^ Component.GetHashCode();
        }
    }
}
