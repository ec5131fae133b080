/*
 * Tree row for one engine-mode setting, taking its id, name, value type and description from the
 * setting; its value is always editable and clearable, and EffectiveValue is always null.
 */
using System;

using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.Settings;
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeSettingRow : EngineModeSettingTreeRow, ISettingRow
    {
        public EngineModeSettingRow(ISetting setting) : base(setting.Id)
        {
            Name = setting.Name;
            SettingValueType = setting.ValueType;
            Description = setting.Description;
            CanClearEditValues = true;
        }

        public string Description { get; }
        
        public override bool UserCanEditValues => true;
        public object EffectiveValue => null;
    }
}
