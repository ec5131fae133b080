/*
 * Builds the toolbar for the hot spots window: refresh, line exclusion, and the export options
 * with their combined placeholder. Visibility is not kept in client settings here. It is read from
 * the options' own IsVisible values, and storing does nothing, so user visibility changes are not
 * saved for this window.
 */
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    internal class HotSpotsWindowMenuOptions : ToolWindowMenuOptions
    {
        public HotSpotsWindowMenuOptions(ToolStrip toolStrip, IToolWindowWithMenuOptions window, ImageList toolMenuImageList, ImageList toolMenuImageListDark)
            : base(toolStrip, window, toolMenuImageList, toolMenuImageListDark)
        {
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions() => _menuOptions.Where(m => m.IsVisible).ToArray();

        /// <summary>
        /// Reports each changeable option's current IsVisible under its Identifier, so this map
        /// mirrors the live options rather than anything saved.
        /// </summary>
        protected override System.Collections.Generic.Dictionary<string, bool> GetMenuOptionsVisibility() => _menuOptions.Where(m=>m.AllowVisibilityChange).ToDictionary(toolWindowMenuOption => toolWindowMenuOption.Identifier, toolWindowMenuOption => toolWindowMenuOption.IsVisible);

        /// <summary>
        /// Empty, so no visibility is written to ClientSettings for this window.
        /// </summary>
        protected override void StoreVisibilityInSettings()
        {
        }

        public void CreateMenuOptions()
        {
            // Clearing first prevents duplicate options when the menu is rebuilt.
            _menuOptions.Clear();
           
            _menuOptions.Add(new RefreshMenuOption());
            
            _menuOptions.Add(new ExcludeLineItemMenuOption());
            _menuOptions.Add(new ClearExcludeLineItemMenuOption());
            
            // Both export options return image -1 and supply the combined text "Export" with image
            // 8, and they are added next to the combined placeholder.
            _menuOptions.Add(new ExportHotSpotsToCsvMenuOption());
            _menuOptions.Add(new ExportHotSpotsTToTextFileMenuOption());
            _menuOptions.Add(new CombinedExportHotSpotsWindowPlaceHolderMenuOption());

            // Attached in reverse list order before ApplySettings runs, matching the solution
            // window menu.
            Enumerable.Reverse(_menuOptions).Do(x => x.BaseOnToolWindowMenuCreated(Window, _toolStrip, this));
            ApplySettings();
        }
    }
}
