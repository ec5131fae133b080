/*
 * A grid row that heads a category of settings. Its key combines the category name with the id of
 * the selected target combination. Example: "General" with "A" gives "$category:General_$A", so
 * the same category shown under different target selections gets distinct keys.
 */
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
    public class SettingCategoryRow : SettingsTreeRow
    {
        public SettingCategoryRow(string categoryName, string combinedTargetsId) : base("$category:" + categoryName + "_$" + combinedTargetsId)
        {
            Name = categoryName;
        }
    }
}
