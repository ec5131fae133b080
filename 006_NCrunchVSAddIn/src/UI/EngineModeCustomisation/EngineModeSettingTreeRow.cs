/*
 * Base row for the engine-mode settings tree: a name column, and an editable selected-value column
 * whose editor type comes from SettingValueType, plus a bold flag.
 */
using System;

using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public abstract class EngineModeSettingTreeRow : TreeGridRow
    {
        protected EngineModeSettingTreeRow(string id) : base(id)
        {
        }

        [DisplayAsString(200, 1)]
        [Title("Setting Name")]
        public string Name { get; protected set; }

        [DisplayAsEditable(100, 2)]
        [Title("Selected Value")]
        [EditableUsingTypeFrom("SettingValueType")]
        public object SelectedValue { get; set; }

        public Type SettingValueType { get; protected set; }
        public bool IsBold { get; set; }
    }
}
