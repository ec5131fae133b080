/*
 * Tree row that groups settings under a category, using the category name both as the key passed
 * to the base row and as its display name.
 */
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
    public class EngineModeSettingCategoryRow : EngineModeSettingTreeRow
    {
        public EngineModeSettingCategoryRow(string categoryName)
            : base(categoryName)
        {
            Name = categoryName;
        }
    }
}
