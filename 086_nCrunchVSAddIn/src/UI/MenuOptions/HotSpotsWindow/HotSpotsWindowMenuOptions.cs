/*
 * Builds the fixed set of toolbar options for the hot spots tool window, attaches each one to the
 * window's tool strip, and then applies settings through the base class. The combined export
 * placeholder is attached like the others but kept out of both the visible list and the visibility
 * map. Every other option is always reported as visible, because nothing is stored for this
 * window.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    internal sealed class HotSpotsWindowMenuOptions : ToolWindowMenuOptions
    {
        public void SetupMenuOptions()
        {
            _menuOptions.Clear();
            _menuOptions.Add(new RefreshMenuOption());
            _menuOptions.Add(new ExcludeLineItemMenuOption());
            _menuOptions.Add(new ClearExcludeLineItemMenuOption());
            _menuOptions.Add(new ExportHotSpotsToCsvMenuOption());
            _menuOptions.Add(new ExportHotSpotsTToTextFileMenuOption());
            _menuOptions.Add(new CombinedExportHotSpotsWindowPlaceHolderMenuOption());

            // Options are attached from the last added to the first.
            _menuOptions.Reverse().Do(AddMenuOption);

            ApplySettings();
        }

        private void AddMenuOption(ToolWindowMenuOptionBase menuOption)
        {
            menuOption.BaseOnToolWindowMenuCreated(Window, _toolStrip, this);
        }

        protected override ToolWindowMenuOptionBase[] GetVisibleMenuOptions()
        {
            return _menuOptions.Where(m => !(m is CombinedExportHotSpotsWindowPlaceHolderMenuOption))
                .ToArray();
        }

        protected override Dictionary<string, bool> GetMenuOptionsVisibility()
        {
            return _menuOptions
                .Where(m => !(m is CombinedExportHotSpotsWindowPlaceHolderMenuOption))
                .ToDictionary(m => m.NameKey, m => true);
        }

        /// <summary>
        /// Left empty, so visibility choices for this window are never written to settings.
        /// </summary>
        protected override void StoreVisibilityInSettings()
        {
        }
    }
}
