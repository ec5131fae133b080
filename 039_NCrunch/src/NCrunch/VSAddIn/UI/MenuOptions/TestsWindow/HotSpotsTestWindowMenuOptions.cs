/*
 * Builds the menu option set for the hot spots view of the tests window. CreateMenuOptions fills
 * the shared _menuOptions list with the exclude-line toggle, the excluded-components and
 * test-projects filters, the clear-exclusions action and the CSV and text exports with their
 * combined placeholder. It then lets each option create its tool strip item and applies settings.
 * The overrides decide which options appear, report visibility only for options that allow it, and
 * do not save visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;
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
            // Only options currently marked IsVisible are returned to the base class.
            return _menuOptions.Where(m =>
                                        m.IsVisible).ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            // Options that do not allow visibility changes are left out; ToDictionary throws if
            // two included options share an Identifier.
            return _menuOptions.Where( m => m.AllowVisibilityChange).ToDictionary(toolWindowMenuOption => toolWindowMenuOption.Identifier,
                                                                            toolWindowMenuOption => toolWindowMenuOption.IsVisible);
        }


        /// <summary>
        /// Left empty, so visibility choices made in this window are not written to settings.
        /// </summary>
        protected override void StoreVisibilityInSettings()
        {
        }

        public void CreateMenuOptions()
        {
            // Clearing first means a repeated call starts from an empty list instead of adding a
            // second set of options.
            _menuOptions.Clear();

            _menuOptions.Add(new HotSpotsTestsWindowExcludeLineItemMenuOption());

            _menuOptions.Add(new ShowExcludedHotSpotsComponents());
            _menuOptions.Add(new ClearExcludeLineItemMenuOption());

            _menuOptions.Add(new ShowTestProjectsMenuOption());


            _menuOptions.Add(new nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow.ExportHotSpotsToCsvMenuOption());
            _menuOptions.Add(new nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow.ExportHotSpotsTToTextFileMenuOption());
            // The placeholder is added after the two hot spots exports, matching how the combined
            // export entries are listed.
            _menuOptions.Add(new CombinedExportHotSpotsWindowPlaceHolderMenuOption());

            // Options are initialised in the reverse of the order they were added; each receives
            // the window, the tool strip and this collection.
            _menuOptions.Reverse().Do(x => x.BaseOnToolWindowMenuCreated(Window, _toolStrip, this));

            // Settings are applied only after every option has created its tool strip item.
            ApplySettings();
        }
    }
}
