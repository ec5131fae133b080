/*
 * Builds the toolbar for the solution-level hot spots window, with per-option visibility kept in
 * the HotSpotsSolutionWindowMenuVisibility client setting. CreateMenuOptions fills _menuOptions in
 * display order, attaches every option to the tool strip in reverse order, and then applies
 * settings. Visibility is read from that setting and written back to it.
 */
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    internal class HotSpotsSolutionWindowMenuOptions : ToolWindowMenuOptions
    {
        public HotSpotsSolutionWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
            : base(toolStrip, window, toolMenuImageList, toolMenuImageListDark)
        {
        }

        /// <summary>
        /// Only options whose IsVisible is true are returned, in list order.
        /// </summary>
        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions() => _menuOptions.Where(m => m.IsVisible).ToArray();

        protected override System.Collections.Generic.Dictionary<string, bool> GetMenuOptionsVisibility() => ServiceLocator.Get<ClientSettings>().HotSpotsSolutionWindowMenuVisibility.Get();

        /// <summary>
        /// Only options that allow visibility changes are saved, keyed by Identifier; ToDictionary
        /// throws if two such options share an Identifier.
        /// </summary>
        protected override void StoreVisibilityInSettings() => SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionWindowMenuVisibility, _menuOptions.Where(m => m.AllowVisibilityChange).ToDictionary(toolWindowMenuOption => toolWindowMenuOption.Identifier, toolWindowMenuOption => toolWindowMenuOption.IsVisible));

        public void CreateMenuOptions()
        {
            // Clearing first means a second call rebuilds the list instead of appending
            // duplicates.
            _menuOptions.Clear();
           
            _menuOptions.Add(new ExcludeItemMenuOption());
            _menuOptions.Add(new ShowExcludedHotSpotsComponents());
            _menuOptions.Add(new ShowTestProjectsMenuOption());

            _menuOptions.Add(new SeparatorMenuOption());

            _menuOptions.Add(new ExpandAllMenuOption());
            _menuOptions.Add(new CollapseAllMenuOption());

            _menuOptions.Add(new SeparatorMenuOption());

            _menuOptions.Add(new CustomiseTestsStripMenuOption(1));
            // Options are attached last-added first, and each receives the window, the tool strip
            // and this owner; ApplySettings runs only after all of them are attached.
            Enumerable.Reverse(_menuOptions).Do(x => x.BaseOnToolWindowMenuCreated(Window, _toolStrip, this));
            ApplySettings();
        }
    }
}
