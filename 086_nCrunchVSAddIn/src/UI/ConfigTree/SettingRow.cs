/*
 * A grid row for one individual setting. It takes its key from the setting's Id and copies the
 * setting's name, value type and description at construction. Later changes to the setting object
 * are therefore not reflected in the row.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Client.UI.WPF;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Controls;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingRow : SettingsTreeRow
    {
        private readonly string description;

        public SettingRow(ISetting setting) : base(setting.Id)
        {
            Name = setting.Name;
            SettingValueType = setting.ValueType;
            description = setting.Description;
        }

        public string Description
        {
            get { return description; }
        }

        /// <summary>
        /// Individual setting rows always allow editing. Category rows rely on the base behaviour
        /// instead.
        /// </summary>
        public override bool UserCanEditValues
        {
            get { return true; }
        }
    }
}
