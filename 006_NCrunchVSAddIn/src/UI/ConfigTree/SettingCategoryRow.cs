/*
 * Header row that groups the settings of one category; its id combines the category name with the
 * selected targets' combined id.
 */
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingCategoryRow : SettingsTreeRow
    {
        public SettingCategoryRow(string categoryName, string combinedTargetsId) : base("Category:" + categoryName + ";" + combinedTargetsId)
        {
            Name = categoryName;
        }
    }
}
