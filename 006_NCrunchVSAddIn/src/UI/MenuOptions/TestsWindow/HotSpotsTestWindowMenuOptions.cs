/*
 * Defines the toolbar option set used for hot spots in the tests window. CreateMenuOptions clears
 * the list, adds seven options in a fixed order, calls each option's BaseOnToolWindowMenuCreated
 * in reverse order with this window, tool strip and option set, and then applies settings.
 * Visibility is read from each option's IsVisible flag, and this set's override for storing
 * visibility does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Reports;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class HotSpotsTestWindowMenuOptions : ToolWindowMenuOptions
    {
        public HotSpotsTestWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
            : base(toolStrip, window, toolMenuImageList, toolMenuImageListDark)
        {
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            // Returns only the options whose IsVisible is true.
            return _menuOptions.Where(m => m.IsVisible).ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            // Includes only options that allow visibility changes, keyed by Identifier;
            // ToDictionary throws if two options share an identifier.
            return _menuOptions
                .Where( m => m.AllowVisibilityChange )
                .ToDictionary(
                    toolWindowMenuOption => toolWindowMenuOption.Identifier,
                    toolWindowMenuOption => toolWindowMenuOption.IsVisible);
        }

        /// <summary>
        /// Intentionally empty, so visibility changes in this set are not written to settings by
        /// this override.
        /// </summary>
        protected override void StoreVisibilityInSettings()
        {
        }

        public void CreateMenuOptions()
        {
            // Clearing first means a repeated call rebuilds the set instead of adding duplicate
            // options.
            _menuOptions.Clear();
            _menuOptions.Add(new HotSpotsTestsWindowExcludeLineItemMenuOption());
            _menuOptions.Add(new ShowExcludedHotSpotsComponents());
            _menuOptions.Add(new ClearExcludeLineItemMenuOption());
            _menuOptions.Add(new ShowTestProjectsMenuOption());
            _menuOptions.Add( new ExportHotSpotsToCsvMenuOption() );
            _menuOptions.Add( new ExportHotSpotsTToTextFileMenuOption() );
            _menuOptions.Add(new CombinedExportHotSpotsWindowPlaceHolderMenuOption());
            // The list keeps its order; only the creation calls run from the last option to the
            // first.
            Enumerable.Reverse(_menuOptions).Do(x => x.BaseOnToolWindowMenuCreated(Window, _toolStrip, this));
            // Runs after every option has been created, so the settings reach all of them.
            ApplySettings();
        }
    }
}
