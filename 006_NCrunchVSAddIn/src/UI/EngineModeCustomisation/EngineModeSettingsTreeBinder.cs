/*
 * Builds the tree of engine-mode settings for editing one engine mode and writes the user's edits
 * back into that mode's overrides. BindToEngineMode must run first: it stores the mode that
 * SetNewValue changes and replaces Rows with category rows holding setting rows. Overridden
 * settings carry their value, icon, tooltip and bold text, and make their category bold.
 */
using System.Collections.Generic;
using System.Linq;

using nCrunch.Client.EngineModes;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeSettingsTreeBinder
    {
        private EngineMode _engineMode;

        public void BindToEngineMode(EngineMode engineMode)
        {
            _engineMode = engineMode;
            var settingsEngine = ServiceLocator.Get<SettingsEngine>();

            var categoryRows = new List<TreeGridRow>();

            var allSettings = settingsEngine.GetSettingsOfKind(SettingKind.EngineMode);
            // Settings with an empty or null name are left out of the tree.
            var filteredSettings = allSettings.Where(s => !s.Name.IsEmptyOrNull());
            var orderedSettings = filteredSettings.OrderBy(s => s.Name);
            // GroupBy keeps the name order, so categories follow their first setting by name and
            // settings stay sorted inside each. Example: Alpha in B, Beta in A, Gamma in B give B
            // with Alpha and Gamma, then A with Beta.
            var groupedSettings = orderedSettings.GroupBy(s => s.Category);

            foreach (var group in groupedSettings)
            {
                var categoryName = group.Key;
                var categoryRow = new EngineModeSettingCategoryRow(categoryName)
                {
                    PrimaryImageIndex = -1,
                    ReserveImageSpaces = false
                };
                
                categoryRows.Add(categoryRow);

                foreach (var setting in group)
                {
                    var settingRow = new EngineModeSettingRow(setting)
                    {
                        PrimaryImageIndex = -1
                    };

                    // One overridden setting is enough to bold its whole category row.
                    if (engineMode.OverriddenSettingValuesBySettingId.ContainsKey(setting.Id))
                    {
                        settingRow.SelectedValue = engineMode.OverriddenSettingValuesBySettingId[setting.Id];
                        settingRow.PrimaryImageToolTip = "This setting will be overridden by this engine mode";
                        settingRow.PrimaryImageIndex = 0;
                        settingRow.IsBold = true;
                        categoryRow.IsBold = true;
                    }
                    else
                    {
                        settingRow.PrimaryImageIndex = -1;
                    }

                    categoryRow.AddChild(settingRow);
                }
            }

            // Each bind replaces the whole row collection rather than updating the old one.
            Rows = new TreeGridRowCollection(categoryRows);
        }

        public TreeGridRowCollection Rows { get; private set; }

        /// <summary>
        /// Stores a value the user entered as the bound engine mode's override of the setting; a
        /// null value (the value was cleared) removes the override. The row shows the change.
        /// </summary>
        public void SetNewValue(EngineModeSettingRow row, object value)
        {
            // _engineMode is set only by BindToEngineMode, so calling this before binding throws.
            if (value == null)
                _engineMode.OverriddenSettingValuesBySettingId.Remove(row.Id);
            else
                _engineMode.OverriddenSettingValuesBySettingId[row.Id] = value;

            row.SelectedValue = value;
            row.IsBold = value != null;
            row.PrimaryImageIndex = value == null ? -1 : 0;
            // Bold is recomputed over all sibling setting rows, so clearing the last override in a
            // category un-bolds it while any remaining override keeps it bold.
            if (row.Parent is EngineModeSettingCategoryRow categoryRow)
                categoryRow.IsBold = categoryRow.ChildRows.OfType<EngineModeSettingRow>().Any(r => r.IsBold);
        }
    }
}
