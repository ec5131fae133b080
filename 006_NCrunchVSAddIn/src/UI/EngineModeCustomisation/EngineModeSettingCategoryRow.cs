/*
 * Tree row heading a settings category, using the category name as both its row id and displayed
 * name.
 */
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeSettingCategoryRow : EngineModeSettingTreeRow
    {
        public EngineModeSettingCategoryRow(string categoryName) : base(categoryName)
        {
            Name = categoryName;
        }
    }
}
