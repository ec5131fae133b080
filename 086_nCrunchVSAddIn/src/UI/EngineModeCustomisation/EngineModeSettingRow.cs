/*
 * Editable grid row for one ISetting, keyed by the setting's id, showing its name, value type and
 * description.
 */
using System;
using nCrunch.Common.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeSettingRow : EngineModeSettingTreeRow, ISettingRow
    {
        private readonly string _description;

        public EngineModeSettingRow(ISetting setting)
            : base(setting.Id)
        {
            Name = setting.Name;
            SettingValueType = setting.ValueType;
            _description = setting.Description;
            // Values in these rows can be both edited and cleared, while EffectiveValue always
            // stays null.
            CanClearEditValues = true;
        }

        public string Description => _description;

        public override bool UserCanEditValues => true;

        public object EffectiveValue => null;
    }
}
