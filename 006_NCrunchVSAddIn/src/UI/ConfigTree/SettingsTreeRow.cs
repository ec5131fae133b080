/*
 * Base row for the settings tree grid. Attributes on the properties tell the grid which columns to
 * show and their titles: name, an editable selected value, effective value and its source.
 * SettingValueType tells the editable and rendered value columns which type to use.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public abstract class SettingsTreeRow : TreeGridRow, ISettingRow
    {
        protected SettingsTreeRow(string id) : base(id)
        {
        }

        [DisplayAsString(200, 1), Title("Setting Name")]
        public string Name { get; protected set; }

        [DisplayAsEditable(100, 2), Title("Selected Value"), EditableUsingTypeFrom(nameof(SettingValueType))]
        public object SelectedValue { get; set; }

        [DisplayAsString(100, 3), Title("Effective Value"), RenderedUsingTypeFrom(nameof(SettingValueType))]
        public object EffectiveValue { get; set; }

        [DisplayAsString(100, 4), Title("Effective Value Source")]
        public string EffectiveValueSource { get; set; }

        public Type SettingValueType { get; protected set; }

        /// <summary>
        /// The targets this row's values were read from and are written back to.
        /// </summary>
        public SettingsTarget[] SettingsTargets { get; set; }

        public bool IsBold { get; set; }
    }
}
