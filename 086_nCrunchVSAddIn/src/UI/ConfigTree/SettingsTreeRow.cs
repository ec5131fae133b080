/*
 * The shared row model for the settings tree grid, which category and setting rows both extend.
 * Attributes on the properties declare the grid's columns: name, editable selected value,
 * effective value and the source of that effective value. The selected and effective value columns
 * resolve their editor and renderer from SettingValueType. Name and SettingValueType can only be
 * set by subclasses.
 */
using System;
using System.Windows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public abstract partial class SettingsTreeRow : TreeGridRow, ISettingRow
    {
        private string name;

        [Title("Setting Name")]
        [DisplayAsString(200, 1)]
        public string Name
        {
            get { return name; }
            protected set { name = value; }
        }

        /// <summary>
        /// The property is referenced by its name as a string, so renaming SettingValueType would
        /// silently break both this column and the effective value column.
        /// </summary>
        [Title("Selected Value")]
        [DisplayAsEditable(100, 2)]
        [EditableUsingTypeFrom("SettingValueType")]
        public object SelectedValue { get; set; }

        [Title("Effective Value")]
        [DisplayAsString(100, 3)]
        [RenderedUsingTypeFrom("SettingValueType")]
        public object EffectiveValue { get; set; }

        [Title("Effective Value Source")]
        [DisplayAsString(100, 4)]
        public string EffectiveValueSource { get; set; }

        public Type SettingValueType { get; protected set; }

        public SettingsTarget[] SettingsTargets { get; set; }

        public bool IsBold { get; set; }
    }
}
