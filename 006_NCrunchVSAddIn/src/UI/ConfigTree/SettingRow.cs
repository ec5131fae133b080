/*
 * Tree row for one setting: it copies the setting's name, value type and description, and always
 * lets the user edit its values.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingRow : SettingsTreeRow
    {
        public SettingRow(ISetting setting) : base(setting.Id)
        {
            Name = setting.Name;
            SettingValueType = setting.ValueType;
            Description = setting.Description;
        }

        public string Description { get; }

        public override bool UserCanEditValues => true;
    }
}
