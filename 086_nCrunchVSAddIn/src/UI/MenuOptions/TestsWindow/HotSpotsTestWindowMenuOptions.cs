/*
 * Supplies the menu set for the tests window's hot spots view. CreateMenuOptions clears the list,
 * adds the exclusion, export and related options in a fixed order, and has each one attach itself
 * to the tool strip. It then applies the stored settings. Only options with IsVisible set count
 * for the visible list and the visibility map, and nothing is written back to settings.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class HotSpotsTestWindowMenuOptions : ToolWindowMenuOptions
    {
        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            return _menuOptions.Where(m => m.IsVisible).ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            // Keys are each option's ToString and values are IsChecked, not IsVisible. Hidden
            // options are left out entirely.
            return _menuOptions.Where(m => m.IsVisible).ToDictionary(m => m.ToString(), m => m.IsChecked);
        }

        protected override void StoreVisibilityInSettings()
        {
        }

        public void CreateMenuOptions()
        {
            // Clearing first means a repeated call rebuilds the list instead of appending
            // duplicates.
            _menuOptions.Clear();

            _menuOptions.Add(new HotSpotsTestsWindowExcludeLineItemMenuOption());
            _menuOptions.Add(new UI.MenuOptions.HotSpotsWindow.ShowExcludedHotSpotsComponents());
            _menuOptions.Add(new UI.MenuOptions.HotSpotsWindow.ClearExcludeLineItemMenuOption());

            _menuOptions.Add(new ShowTestProjectsMenuOption());

            _menuOptions.Add(new UI.MenuOptions.HotSpotsWindow.ExportHotSpotsToCsvMenuOption());
            _menuOptions.Add(new UI.MenuOptions.HotSpotsWindow.ExportHotSpotsTToTextFileMenuOption());

            _menuOptions.Add(new UI.MenuOptions.HotSpotsWindow.CombinedExportHotSpotsWindowPlaceHolderMenuOption());

            // Options are attached in the reverse of the order they were added, each receiving the
            // window, the tool strip and this owner.
            _menuOptions.Reverse().Do(x => x.BaseOnToolWindowMenuCreated(Window, _toolStrip, this));   

            ApplySettings();
        }
    }
}
